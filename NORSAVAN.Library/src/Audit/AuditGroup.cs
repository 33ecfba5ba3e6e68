/*
 * A named set of audit values; CanCombine allows merging its section values only when they span
 * two or more kinds and share one unit.
 */
using System.Linq;

namespace NORSAVAN.Library.Audit;

internal sealed record AuditGroup(string Name, AuditValue[] Values, int Skipped, bool Combine = false, double? SampleHeight = default)
{
    internal bool HasSections => Values.Where(value => value.IsSection).Select(value => value.Kind).Distinct().Skip(1).Any();

    internal bool CanCombine => HasSections && Values.Where(value => value.IsSection).Select(value => value.Unit).Distinct().Count() == 1;
}
