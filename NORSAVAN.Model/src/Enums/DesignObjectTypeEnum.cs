/*
 * Lists three kinds of design object: surface, closed contour or point objects.
 */
using System.ComponentModel;

namespace NORSAVAN.Model.Enums
{
    public enum DesignObjectTypeEnum
    {
        [Description("Поверхность")] Area,
        [Description("Замкнутый контур")] ClosedContour,
        [Description("Точечные")] PointObjects
    }
}
