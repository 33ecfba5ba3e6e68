/*
 * One parsed label value; kinds TOP, MID and BOT mark sections.
 */
namespace NORSAVAN.Library.Audit
{
    internal sealed record AuditValue(string Kind, string Unit, double Value, double? TextHeight = null)
    {
        internal bool IsSection => Kind is "TOP" or "MID" or "BOT";
    }
}
