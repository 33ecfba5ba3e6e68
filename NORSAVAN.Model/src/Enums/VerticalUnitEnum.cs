/*
 * Lists three vertical units: plain drawing number, percent or per mille.
 */
using System.ComponentModel;

namespace NORSAVAN.Model.Enums
{
    public enum VerticalUnitEnum
    {
        [Description("Числовой")] DrawingUnit,
        [Description("Процентный")] Percent,
        [Description("Промилле")] PerMille
    }
}
