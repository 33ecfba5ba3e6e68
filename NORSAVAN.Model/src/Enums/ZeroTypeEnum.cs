/*
 * Lists three ways to write a zero value, with their printed prefixes as Descriptions.
 */
using System.ComponentModel;

namespace NORSAVAN.Model.Enums
{
    public enum ZeroTypeEnum
    {
        [Description("±0")] PlusMinusZero,
        [Description("+0")] PlusZero,
        [Description("0")] Zero
    }
}
