/*
 * Lists three arrow mark placements, each with a Russian Description label for display.
 */
using System.ComponentModel;

namespace NORSAVAN.Model.Enums
{
    public enum ArrowMarkLocationEnum
    {
        [Description("К точке")] ToThePoint,
        [Description("Снаружи (Слева)")] Outside,
        [Description("Внутри (Справа)")] Inside
    }
}
