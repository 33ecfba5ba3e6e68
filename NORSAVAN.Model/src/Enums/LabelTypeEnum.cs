/*
 * Lists the two label forms, plain text or callout, with Russian descriptions.
 */
using System.ComponentModel;

namespace NORSAVAN.Model.Enums
{
    public enum LabelTypeEnum
    {
        [Description("Текст")] Text,
        [Description("Выноска")] Callout
    }
}
