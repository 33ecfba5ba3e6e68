/*
 * Lists four arrow orientation modes, each with a Russian display label in Description.
 */
using System.ComponentModel;

namespace NORSAVAN.Model.Enums
{
    public enum ArrowDirectionEnum
    {
        [Description("МСК")] AlongTheAxes,
        [Description("ПСК")] AlongTheUserAxes,
        [Description("По объекту")] AlongTheCurve,
        [Description("К точке")] ToThePoint
    }
}
