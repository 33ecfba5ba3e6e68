/*
 * Report settings: interval width, optional bounds, and whether to transpose.
 */
namespace NORSAVAN.Library.Audit;

internal sealed record AuditOptions(double Step, double? From, double? To, bool Vertical);
