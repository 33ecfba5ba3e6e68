/*
 * Holds the inputs for placing level mark labels: LevelLabelOptions carries settable placement and
 * styling settings, and LevelLabelSpec carries one label's base point, direction and contents,
 * fixed at construction, plus optional per-label values.
 */
using System;
using System.Windows.Controls;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using CadApplication = Autodesk.AutoCAD.ApplicationServices.Application;
using AcException = Autodesk.AutoCAD.Runtime.Exception;
using MathPoint = System.Windows.Point;
using NORSAVAN.Common.Interfaces;
using NORSAVAN.Common.Media;
using NORSAVAN.Common.Utils;
using NORSAVAN.Presentation;

namespace NORSAVAN.Library.CadUtils
{
    /// <summary>Placement options for rendering a level mark.</summary>
    public sealed class LevelLabelOptions
    {
        public bool Callout { get; set; }
        public double Height { get; set; }
        public double Frame { get; set; }
        public double NominalOffset { get; set; }
        public bool Split { get; set; }
        /// <summary>
        /// Layer and Style default to empty strings, not null.
        /// </summary>
        public string Layer { get; set; } = "";
        public string Style { get; set; } = "";
        /// <summary>
        /// Holds a string, "[]" by default, instead of a collection.
        /// </summary>
        public string IgnoredSamples { get; set; } = "[]";
    }

    public sealed class LevelLabelSpec
    {
        public Point3d BasePoint { get; }
        public double Direction { get; }
        public string Contents { get; }
        /// <summary>
        /// Nullable members start as null; only BasePoint, Direction and Contents are read-only.
        /// </summary>
        public Point3d? ProjectBase { get; set; }
        public double? Frame { get; set; }
        public double? NominalOffset { get; set; }
        /// <summary>
        /// 256 is the AutoCAD color index for ByLayer.
        /// </summary>
        public short ColorIndex { get; set; } = 256;
        public double MaskScale { get; set; } = 1.2;
        public bool UseMaskClearance { get; set; } = true;

        public LevelLabelSpec(Point3d basePoint, double direction, string contents)
        {
            BasePoint = basePoint;
            Direction = direction;
            Contents = contents;
        }
    }
}
