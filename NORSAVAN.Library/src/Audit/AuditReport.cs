/*
 * Turns groups of audit values into a frequency table. Build validates the options and values,
 * takes the bounds as given or snaps them outward to multiples of the step, and splits them into
 * at most 200 intervals. Each group's values are split by kind and unit into series, and each
 * series gives one row of count, minimum, mean absolute value, maximum and per-interval counts.
 * Values beyond the bounds only add to Outside. With Vertical set, the table is transposed so that
 * each series becomes a column.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace NORSAVAN.Library.Audit;

internal sealed record AuditReport(string[] Headers, string[][] Rows, double From, double To, int Outside)
{
    internal const string Title = "Таблица анализа по отклонениям";

    internal const int MaxIntervals = 200;

    /// <summary>
    /// Negative zero compares equal to 0 and is replaced, so "-0" is never printed.
    /// </summary>
    internal static string Format(double value) => (value == 0 ? 0 : value).ToString("G15", CultureInfo.CurrentCulture);

    internal static string TypeLabel(string kind, string unit)
    {
        var label = kind switch
        {
            "TOP" => "В верхнем сечении",
            "MID" => "В среднем сечении",
            "BOT" => "В нижнем сечении",
            "Vertical" => "Вертикальные конструкции",
            "Plan" => "В плане",
            _ => "По высоте",
        };
        return label + unit switch
        {
            "Percent" => ", %",
            "PerMille" => ", ‰",
            _ => "",
        };
    }

    internal static AuditReport Build(IReadOnlyList<AuditGroup> groups, AuditOptions options)
    {
        var (step, from, to, vertical) = options;
        if (!double.IsFinite(step) || step <= 0)
        {
            throw new ArgumentException("InvalidStep");
        }

        // Bounds must be both absent or both present, finite, and strictly increasing.
        if ((from is null) != (to is null) || from is not null && (!double.IsFinite(from.Value) ||
            !double.IsFinite(to!.Value) || from.Value >= to.Value))
        {
            throw new ArgumentException("InvalidBounds");
        }

        if (groups.Any(group => string.IsNullOrWhiteSpace(group.Name)))
        {
            throw new ArgumentException("InvalidGroupName");
        }

        if (groups.Any(group => group.Combine && !group.CanCombine))
        {
            throw new ArgumentException("IncompatibleSections");
        }

        var allNumbers = groups.SelectMany(group => group.Values).Select(value => value.Value).ToArray();
        if (allNumbers.Length is 0)
        {
            throw new ArgumentException("NoValues");
        }

        if (allNumbers.Any(value => !double.IsFinite(value)))
        {
            throw new ArgumentException("InvalidValue");
        }

        // With values -0.3 to 1.7 and step 0.5, -0.6 floors to -1 and 3.4 ceils to 4, giving
        // bounds -0.5 and 2.0. SnapInteger keeps noise such as 3.9999999999999996 from ceiling to
        // an extra step.
        var lower = from ?? Math.Floor(SnapInteger(allNumbers.Min() / step)) * step;
        var upper = to ?? Math.Ceiling(SnapInteger(allNumbers.Max() / step)) * step;
        // When all values are equal and lie on a step multiple, lower equals upper, so one
        // interval is added.
        if (from is null && upper <= lower)
        {
            upper = lower + step;
        }

        // For example, 0 to 1 with step 0.3 gives 3.33, which becomes 4 intervals.
        var intervals = Math.Ceiling(SnapInteger((upper - lower) / step));
        if (!double.IsFinite(intervals) || intervals > MaxIntervals || intervals < 1)
        {
            throw new ArgumentException("InvalidIntervalCount");
        }

        var boundaries = Enumerable.Range(0, (int)intervals + 1).Select(index => lower + index * step).ToArray();
        // The last edge is pinned to upper, so the final interval may be narrower, as 0.9 to 1 in
        // the example above.
        boundaries[boundaries.Length - 1] = upper;
        // Edges must strictly increase, because both the headers and the binary search in
        // FindInterval rely on that.
        if (boundaries.Zip(boundaries.Skip(1), (left, right) => right <= left).Any(equal => equal))
        {
            throw new ArgumentException("InvalidIntervalCount");
        }

        var headers = new[] { "Наименование", "Тип параметра", "Кол-во", "Мин.",
            "Среднее", "Макс." }
            .Concat(boundaries.Zip(boundaries.Skip(1), (left, right) => "Кол-во " + Format(left) + "…" + Format(right))).ToArray();
        var rows = new List<string[]>();
        var outside = 0;
        foreach (var group in groups)
        {
            // With Combine set, every section value joins one "Vertical" series per unit. Series
            // are ordered TOP, MID, BOT and then the rest, and the stable sort keeps the remaining
            // kinds in first-seen order.
            foreach (var series in group.Values.GroupBy(value =>
                (Kind: group.Combine && value.IsSection ? "Vertical" : value.Kind, value.Unit)).OrderBy(series => SectionOrder(series.Key.Kind)))
            {
                var numbers = series.Select(value => value.Value).ToArray();
                var counts = new int[boundaries.Length - 1];
                foreach (var value in numbers)
                {
                    var bin = FindInterval(boundaries, value);
                    if (bin < 0)
                    {
                        outside++;
                    }
                    else
                    {
                        counts[bin]++;
                    }
                }

                // This is the mean of absolute values, so -2 and 4 give 3.
                var average = numbers.Sum(value => Math.Abs(value) / numbers.Length);
                rows.Add([group.Name, TypeLabel(series.Key.Kind, series.Key.Unit), numbers.Length.ToString(), Format(numbers.Min()),
                    Format(Math.Round(average, 2, MidpointRounding.AwayFromZero)), Format(numbers.Max()), .. counts.Select(bin => bin.ToString())]);
            }
        }

        if (!vertical)
        {
            return new(headers, rows.ToArray(), lower, upper, outside);
        }

        // Row names become the column headers, so a group that yields several series repeats its
        // name.
        var transposedHeaders = new[] { "Показатель" }.Concat(rows.Select(row => row[0])).ToArray();
        var transposedRows = Enumerable.Range(1, headers.Length - 1).Select(index =>
            new[] { headers[index] }.Concat(rows.Select(row => row[index])).ToArray()).ToArray();
        return new(transposedHeaders, transposedRows, lower, upper, outside);
    }

    private static int SectionOrder(string kind) => kind switch
    {
        "TOP" => 0,
        "MID" => 1,
        "BOT" => 2,
        _ => 3
    };

    /// <summary>
    /// Values within 1E-12 of an integer are rounded to it, for example 2.9999999999999996 becomes
    /// 3.
    /// </summary>
    private static double SnapInteger(double number)
    {
        var rounded = Math.Round(number);
        return Math.Abs(number - rounded) <= 1E-12 ? rounded : number;
    }

    /// <summary>
    /// Returns the interval index, or -1 when the value lies beyond the outer edges by more than a
    /// tolerance scaled to the first interval's width.
    /// </summary>
    private static int FindInterval(double[] edges, double value)
    {
        var tolerance = 1E-12 * (edges[1] - edges[0]);
        if (value < edges[0] - tolerance || value > edges[edges.Length - 1] + tolerance)
        {
            return -1;
        }

        var index = Array.BinarySearch(edges, value);
        if (index >= 0)
        {
            // A value exactly on an interior edge counts in the interval below it, and edges[0]
            // maps to 0.
            return Math.Max(0, index - 1);
        }

        var insert = ~index;
        // A value just above an edge, within the tolerance, is treated as lying on that edge. The
        // clamps send values within tolerance below the first edge to 0 and above the last edge to
        // the final interval.
        return insert > 0 && value - edges[insert - 1] <= tolerance
            ? Math.Max(0, insert - 2)
            : Math.Max(0, Math.Min(insert - 1, edges.Length - 2));
    }
}
