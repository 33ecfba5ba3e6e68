/*
 * Lists the two arrow drawing styles, open or filled, with Russian labels.
 */
using System.ComponentModel;

namespace NORSAVAN.Model.Enums
{
    public enum ArrowTypeEnum
    {
        [Description("Разомкнутые")] Open,
        [Description("Закрашенные")] Painted
    }
}
