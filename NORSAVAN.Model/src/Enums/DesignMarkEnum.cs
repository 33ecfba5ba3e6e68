/*
 * Lists three sources for a design mark value, with Russian Description labels.
 */
using System.ComponentModel;

namespace NORSAVAN.Model.Enums
{
    public enum DesignMarkEnum
    {
        [Description("Фиксированное значение")] FixedValue,
        [Description("Из объекта")] FromObject,
        [Description("Из плоскости")] FromPlane
    }
}
