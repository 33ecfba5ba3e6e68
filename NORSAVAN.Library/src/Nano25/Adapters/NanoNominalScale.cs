using System;
using Teigha.DatabaseServices;
using Teigha.Geometry;

namespace NORSAVAN.Library.Nano25.Adapters;

/// <summary>
/// Reads the scale stored on an insert, before the host applies annotation scaling, from the
/// insert's own DXF groups.
/// </summary>
internal static class NanoNominalScale
{
    internal static Scale3d Read(BlockReference reference)
    {
        try
        {
            var data = new InsertScaleData();
            // DxfOut streams the insert's DXF groups through the filer. Only strings, doubles and
            // the start of extended data are captured, and points are ignored.
            reference.DxfOut(new ScaleFiler(data));
            var scales = data.Read();
            // The first three values are used as X, Y and Z.
            return new Scale3d(scales[0], scales[1], scales[2]);
        }
        catch (System.Exception error) when (error is InvalidOperationException || error is Teigha.Runtime.Exception)
        {
            // Both host and parsing failures map to one code, with the cause kept as the inner
            // exception.
            throw new ArgumentException("NominalBlockScaleUnavailable", error);
        }
    }

    sealed class ScaleFiler : DxfFiler
    {
        readonly InsertScaleData _data;

        internal ScaleFiler(InsertScaleData data) { _data = data; }

        public override void WriteString(DxfCode code, string value) => _data.Text((int)code, value);

        public override void WriteDouble(DxfCode code, double value) => _data.Number((int)code, value);

        public override void WritePoint3d(DxfCode code, Point3d value) { }

        /// <summary>
        /// This marks where extended data begins, so that later groups can be told apart from the
        /// insert's own groups.
        /// </summary>
        public override void WriteXDataStart() => _data.BeginExtendedData();
    }
}
