/*
 * Reads deviation labels chosen in the drawing and builds the table that reports on them. Pick
 * prompts for one sample entity, then selects more entities of the same DXF type on the same
 * layer. It sends their ids to a LISP function through Application.Invoke and parses the nested
 * reply with ReadList and ReadGroup into an AuditGroup. Buffer and Write build the reverse, nested
 * result buffers, from object arrays. Insert appends a report table to the current space, using a
 * table style created or corrected by EnsureTableStyle.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using HostMgd.ApplicationServices;
using HostMgd.EditorInput;
using Teigha.DatabaseServices;
using Teigha.Geometry;

namespace NORSAVAN.Library.Audit
{
    internal static class AuditCad
    {
        /// <summary>
        /// Horizontal and vertical cell margin that EnsureTableStyle enforces on the table style.
        /// </summary>
        private const double TableCellMargin = 0.2;

        /// <summary>
        /// Returns null if either prompt is cancelled, and throws ArgumentException if the sample
        /// or the selection yields no parsable value.
        /// </summary>
        internal static AuditGroup Pick(Document document, string name)
        {
            var editor = document.Editor;
            var entityOptions = new PromptEntityOptions("\nВыберите одну подпись отклонения как образец: ");
            entityOptions.SetRejectMessage("\nВыберите блок, текст или мультивыноску.");
            entityOptions.AddAllowedClass(typeof(BlockReference), false);
            entityOptions.AddAllowedClass(typeof(DBText), false);
            entityOptions.AddAllowedClass(typeof(MText), false);
            entityOptions.AddAllowedClass(typeof(MLeader), false);

            var sampleResult = editor.GetEntity(entityOptions);
            if (sampleResult.Status != PromptStatus.OK)
            {
                return null;
            }

            string layer;
            string type;
            using (var transaction = document.Database.TransactionManager.StartOpenCloseTransaction())
            {
                var entity = (Entity)transaction.GetObject(
                    sampleResult.ObjectId,
                    OpenMode.ForRead);
                layer = entity.Layer;
                // The DXF class name and layer of the sample become the selection filter, so the
                // group can only contain entities like the sample.
                type = sampleResult.ObjectId.ObjectClass.DxfName;
            }

            // The sample is read through the height-reporting LISP function only to learn its text
            // height; its values are not added to the group.
            var sampleGroup = ReadEntities(
                name,
                new[] { sampleResult.ObjectId },
                true);
            if (sampleGroup.Values.Length == 0)
            {
                throw new ArgumentException("InvalidSample");
            }

            var selectionFilter = new SelectionFilter(new[]
            {
                new TypedValue((int)DxfCode.Start, type),
                new TypedValue((int)DxfCode.LayerName, EscapeFilter(layer))
            });
            var selectionOptions = new PromptSelectionOptions
            {
                MessageForAdding = "\nВыберите подписи группы и нажмите Enter: ",
                RejectObjectsFromNonCurrentSpace = true,
                RejectObjectsOnLockedLayers = true
            };
            var selectionResult = editor.GetSelection(selectionOptions, selectionFilter);
            if (selectionResult.Status != PromptStatus.OK)
            {
                return null;
            }

            var group = ReadEntities(
                name,
                selectionResult.Value.GetObjectIds(),
                false);
            if (group.Values.Length == 0)
            {
                throw new ArgumentException("NoValues");
            }
            // The largest text height among the sample's values is copied onto the group read from
            // the selection.
            return group with { SampleHeight = sampleGroup.Values.Max(value => value.TextHeight) };
        }

        /// <summary>
        /// Prefixes each filter wildcard character with a backtick so the layer name is matched
        /// literally; for example "A-1" becomes "A`-1".
        /// </summary>
        private static string EscapeFilter(string text)
        {
            return string.Concat(text.Select(character => "*?[]#@.~,-`".Contains(character)
                ? "`" + character
                : character.ToString()));
        }

        /// <summary>
        /// Sends the function name followed by one LISP list of the ids, so the reply is expected
        /// to be a single list of records, one per entity.
        /// </summary>
        private static AuditGroup ReadEntities(
            string name,
            ObjectId[] ids,
            bool withHeight = false)
        {
            using var request = new ResultBuffer(
                new TypedValue((int)LispDataType.Text, withHeight ? "NORSAVAN:AuditReadSample" : "NORSAVAN:AuditRead"),
                new TypedValue((int)LispDataType.ListBegin));
            foreach (var id in ids)
            {
                request.Add(new TypedValue((int)LispDataType.ObjectId, id));
            }
            request.Add(new TypedValue((int)LispDataType.ListEnd));

            using var returned = Application.Invoke(request);
            // Only the first top-level element of the reply is used; a missing or non-list reply
            // gives a group with no values and no rejections.
            return ReadGroup(name, ReadList(returned).FirstOrDefault() as List<object> ?? new List<object>(), false);
        }

        /// <summary>
        /// Each record is a list of items, and each valid item holds group name, value name, value
        /// text and an optional height. A record counts as rejected when none of its items yields a
        /// value. For example, records [[["G","V","1,5"]], "x"] give one value of 1.5 and one
        /// rejection.
        /// </summary>
        internal static AuditGroup ReadGroup(
            string name,
            List<object> records,
            bool combine)
        {
            var values = new List<AuditValue>();
            var rejected = 0;
            foreach (var record in records)
            {
                var before = values.Count;
                if (record is List<object> items)
                {
                    foreach (var item in items)
                    {
                        if (item is List<object> valueList &&
                            valueList.Count is 3 or 4 &&
                            valueList[0] is string groupName &&
                            valueList[1] is string valueName &&
                            valueList[2] is string valueText &&
                            Parse(valueText) is double value)
                        {
                            values.Add(new AuditValue(
                                groupName,
                                valueName,
                                value,
                                valueList.Count == 4 ? PositiveHeight(valueList[3]) : null));
                        }
                    }
                }
                if (before == values.Count)
                {
                    rejected++;
                }
            }
            return new AuditGroup(name, values.ToArray(), rejected, combine);
        }

        /// <summary>
        /// Strips MText formatting, normalises the plus-minus codes, the Unicode minus and decimal
        /// commas, then accepts only plain decimals. For example "{\fArial;+1,25}" becomes "+1.25"
        /// and parses to 1.25. A leading ± is allowed only on zero, so "±0" gives 0 and "±0.5"
        /// gives null.
        /// </summary>
        private static double? Parse(string text)
        {
            var value = MTextFormat.Replace(text, "")
                .Trim()
                .Replace("\\U+00B1", "±", StringComparison.OrdinalIgnoreCase)
                .Replace("%%p", "±", StringComparison.OrdinalIgnoreCase)
                .Replace('−', '-')
                .Replace(',', '.');
            if (!DecimalText.IsMatch(value))
            {
                return null;
            }
            var positive = value.StartsWith('±');
            if (positive)
            {
                value = value[1..];
            }
            if (!double.TryParse(value,
                    NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint,
                    CultureInfo.InvariantCulture,
                    out var number) ||
                !double.IsFinite(number) ||
                (positive && number != 0))
            {
                return null;
            }
            return number;
        }

        /// <summary>
        /// Accepts only the numeric types a result buffer can carry here (double, int, short) and
        /// throws for anything else, including null.
        /// </summary>
        internal static double Number(object value)
        {
            if (value is not (double or int or short))
            {
                throw new ArgumentException("InvalidNumber");
            }
            return Convert.ToDouble(value, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Unlike Number, a non-numeric input gives null rather than an exception, and so does any
        /// height that AuditHeightSettings rejects.
        /// </summary>
        internal static double? PositiveHeight(object value)
        {
            if (value is not (double or int or short))
            {
                return null;
            }
            var height = Number(value);
            return AuditHeightSettings.IsValid(height) ? height : null;
        }

        /// <summary>
        /// Only exactly 0 or 1 are accepted; values such as 0.5 or 2 throw.
        /// </summary>
        internal static bool Flag(object value)
        {
            var number = Number(value);
            return number switch
            {
                0 => false,
                1 => true,
                _ => throw new ArgumentException("InvalidFlag")
            };
        }

        /// <summary>
        /// Rebuilds the nesting of a flat LISP result buffer with a stack of open lists. ListBegin
        /// opens a child list, ListEnd closes it, and Nil adds null. For example Text "a",
        /// ListBegin, Int 1, ListEnd gives ["a", [1]]. A null buffer gives an empty list.
        /// </summary>
        internal static List<object> ReadList(ResultBuffer buffer)
        {
            var stack = new Stack<List<object>>();
            stack.Push(new List<object>());
            if (buffer is not null)
            {
                var values = buffer.GetEnumerator();
                while (values.MoveNext())
                {
                    switch (values.Current.TypeCode)
                    {
                        case (int)LispDataType.ListBegin:
                            var child = new List<object>();
                            stack.Peek().Add(child);
                            stack.Push(child);
                            break;
                        case (int)LispDataType.ListEnd:
                            // The root list must never be popped, so a ListEnd with no matching
                            // ListBegin is rejected.
                            if (stack.Count < 2)
                            {
                                throw new ArgumentException("InvalidList");
                            }
                            stack.Pop();
                            break;
                        case (int)LispDataType.Nil:
                            stack.Peek().Add(null);
                            break;
                        default:
                            stack.Peek().Add(values.Current.Value);
                            break;
                    }
                }
            }
            // Any list left open at the end of the buffer makes the input invalid.
            if (stack.Count != 1)
            {
                throw new ArgumentException("InvalidList");
            }
            return stack.Pop();
        }

        /// <summary>
        /// Inverse of ReadList: the object array becomes one outer LISP list, and nested object
        /// arrays become nested lists.
        /// </summary>
        internal static ResultBuffer Buffer(object[] output)
        {
            var buffer = new ResultBuffer();
            Write(buffer, output);
            return buffer;
        }

        private static void Write(ResultBuffer buffer, object value)
        {
            if (value is object[] values)
            {
                buffer.Add(new TypedValue((int)LispDataType.ListBegin));
                foreach (var item in values)
                {
                    Write(buffer, item);
                }
                buffer.Add(new TypedValue((int)LispDataType.ListEnd));
                return;
            }
            // Any value that is not a string, int, double or ObjectId, including null, is written
            // as Nil.
            buffer.Add(value switch
            {
                string text => new TypedValue((int)LispDataType.Text, text),
                int number => new TypedValue((int)LispDataType.Int32, number),
                double number => new TypedValue((int)LispDataType.Double, number),
                ObjectId id => new TypedValue((int)LispDataType.ObjectId, id),
                _ => new TypedValue((int)LispDataType.Nil)
            });
        }

        /// <summary>
        /// Builds a table with a merged title row, a header row and one row per report row. Column
        /// widths are measured from the escaped cell text. Falls back to the database's text size
        /// when no height is given. Each report row must have at least as many entries as there are
        /// headers.
        /// </summary>
        internal static ObjectId Insert(
            Database database,
            AuditReport report,
            Point3d point,
            Vector3d direction,
            double? textHeight = null)
        {
            using var transaction = database.TransactionManager.StartTransaction();
            var space = (BlockTableRecord)transaction.GetObject(database.CurrentSpaceId, OpenMode.ForWrite);
            using var table = new Table();
            table.SetDatabaseDefaults(database);
            table.TableStyle = EnsureTableStyle(database, transaction);
            table.Position = point;
            table.Direction = direction;
            // Two extra rows hold the title and the headers.
            table.SetSize(report.Rows.Length + 2, report.Headers.Length);
            var height = textHeight ?? database.Textsize;
            table.Rows[0].IsMergeAllEnabled = false;
            table.IsTitleSuppressed = false;
            table.IsHeaderSuppressed = false;
            table.MergeCells(CellRange.Create(table, 0, 0, 0, report.Headers.Length - 1));
            table.Cells[0, 0].TextString = AuditReport.Title;
            table.Cells[0, 0].TextHeight = height;
            table.Cells[0, 0].Alignment = CellAlignment.MiddleCenter;
            using var measure = new MText();
            measure.SetDatabaseDefaults(database);
            measure.TextHeight = height;
            // A zero width keeps the measuring MText on a single line, so ActualWidth is the full
            // unwrapped width of the text.
            measure.Width = 0;
            for (var col = 0; col < report.Headers.Length; col++)
            {
                // Each column is at least eight text heights wide. For example, with height 2.5
                // the minimum is 20, and text measuring 30 gives 30 + 0.4 + 0.625 = 31.025.
                var width = 8 * height;
                // The header is prepended as index 0, so it lands in table row 1 and data rows
                // start at table row 2, below the title.
                foreach (var (text, row) in report.Rows.Select(row => row[col])
                             .Prepend(report.Headers[col])
                             .Select((text, row) => (text, row)))
                {
                    var cell = table.Cells[row + 1, col];
                    var value = EscapeCell(text);
                    cell.TextString = value;
                    cell.Alignment = CellAlignment.MiddleCenter;
                    cell.TextHeight = height;
                    var textStyle = cell.Contents[0].TextStyleId;
                    // Measures with the cell's text style, or the drawing's current style when the
                    // cell has none, so the width matches what is drawn.
                    measure.TextStyleId = textStyle.IsNull ? database.Textstyle : textStyle;
                    measure.Contents = value;
                    width = Math.Max(width, measure.ActualWidth + .1 * 4 + .25 * height);
                }
                table.Columns[col].Width = width;
            }
            table.SetRowHeight(3 * height);
            // The layout is generated after widths and heights are set and before the table is
            // added to the space.
            table.GenerateLayout();
            var id = space.AppendEntity(table);
            transaction.AddNewlyCreatedDBObject(table, true);
            transaction.Commit();
            return id;
        }

        /// <summary>
        /// Reuses the style named Geo_Dev if it exists, upgrading it for write only when its
        /// margins differ from TableCellMargin. Otherwise it creates the style and registers it
        /// with the caller's transaction.
        /// </summary>
        private static ObjectId EnsureTableStyle(
            Database database,
            Transaction transaction)
        {
            var styles = (DBDictionary)transaction.GetObject(database.TableStyleDictionaryId, OpenMode.ForRead);
            if (styles.Contains("Geo_Dev"))
            {
                var id = styles.GetAt("Geo_Dev");
                var existing = (TableStyle)transaction.GetObject(id, OpenMode.ForRead);
                if (existing.HorizontalCellMargin != TableCellMargin || existing.VerticalCellMargin != TableCellMargin)
                {
                    existing = (TableStyle)transaction.GetObject(id, OpenMode.ForWrite);
                    existing.HorizontalCellMargin = TableCellMargin;
                    existing.VerticalCellMargin = TableCellMargin;
                }
                return id;
            }

            using var style = new TableStyle
            {
                HorizontalCellMargin = TableCellMargin,
                VerticalCellMargin = TableCellMargin
            };
            var result = style.PostTableStyleToDatabase(database, "Geo_Dev");
            transaction.AddNewlyCreatedDBObject(style, true);
            return result;
        }

        /// <summary>
        /// Backslashes are doubled first, so the escapes added afterwards are not escaped again.
        /// Percent signs become a Unicode escape so that %% sequences are not read as codes, and
        /// line breaks become spaces.
        /// </summary>
        private static string EscapeCell(string text)
        {
            return text.Replace("\\", "\\\\")
                .Replace("{", "\\{")
                .Replace("}", "\\}")
                .Replace("%", "\\U+0025")
                .Replace("\r", " ")
                .Replace("\n", " ");
        }

        /// <summary>
        /// Matches MText codes that take an argument ending in a semicolon, the underline, overline
        /// and strike toggles, and grouping braces.
        /// </summary>
        private static readonly Regex MTextFormat = new(@"\\[cCfFhHwWtTqQaAp][^;]*;|\\[lLoOkK]|[{}]", RegexOptions.CultureInvariant);
        /// <summary>
        /// Allows an optional sign, digits with an optional fraction, or a fraction alone such as
        /// ".5"; exponents are rejected.
        /// </summary>
        private static readonly Regex DecimalText = new(@"^[+\-±]?(?:[0-9]+(?:[.,][0-9]*)?|[.,][0-9]+)$", RegexOptions.CultureInvariant);
    }
}
