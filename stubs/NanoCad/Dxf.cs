// Stand-in for nanoCAD's managed API (Teigha.DatabaseServices DXF filing), not the real library:
// an object writes its DXF groups to a filer.
using Teigha.Geometry;
using Teigha.Runtime;

namespace Teigha.DatabaseServices
{
    public abstract class DxfFiler : RXObject
    {
        public abstract void WriteString(DxfCode code, string value);
        public abstract void WriteDouble(DxfCode code, double value);
        public abstract void WritePoint3d(DxfCode code, Point3d value);
        public abstract void WriteXDataStart();
    }

    public abstract partial class DBObject
    {
        /// <summary>
        /// Writes the object's groups: kind and handle, its class sections, then its XData.
        /// </summary>
        public void DxfOut(DxfFiler filer)
        {
            filer.WriteString(DxfCode.Start, GetRXClass().DxfName);
            filer.WriteString((DxfCode)5, Handle.ToString());
            DxfOutFields(filer);
            var xdata = XData;
            if (xdata == null) return;
            filer.WriteXDataStart();
            foreach (TypedValue value in xdata)
            {
                if (value.Value is Point3d point) filer.WritePoint3d((DxfCode)value.TypeCode, point);
                else if (value.Value is double number) filer.WriteDouble((DxfCode)value.TypeCode, number);
                else filer.WriteString((DxfCode)value.TypeCode, value.Value?.ToString());
            }
        }

        protected virtual void DxfOutFields(DxfFiler filer) { }
    }

    public abstract partial class Entity
    {
        protected override void DxfOutFields(DxfFiler filer)
        {
            filer.WriteString((DxfCode)100, "AcDbEntity");
            filer.WriteString(DxfCode.LayerName, Layer);
        }
    }

    public partial class BlockReference
    {
        protected override void DxfOutFields(DxfFiler filer)
        {
            base.DxfOutFields(filer);
            filer.WriteString((DxfCode)100, "AcDbBlockReference");
            filer.WriteString((DxfCode)2, Name);
            filer.WritePoint3d((DxfCode)10, Position);
            filer.WriteDouble((DxfCode)41, ScaleFactors.X);
            filer.WriteDouble((DxfCode)42, ScaleFactors.Y);
            filer.WriteDouble((DxfCode)43, ScaleFactors.Z);
            filer.WriteDouble((DxfCode)50, Rotation);
        }
    }

    /// <summary>
    /// The host's services to a drawing database.
    /// </summary>
    public sealed class HostApplicationServices
    {
        public static HostApplicationServices Current { get; } = new HostApplicationServices();

        /// <summary>
        /// Set when the user presses Esc; read once by UserBreak.
        /// </summary>
        public bool BreakRequested { get; set; }

        public bool UserBreak()
        {
            var requested = BreakRequested;
            BreakRequested = false;
            return requested;
        }
    }
}
