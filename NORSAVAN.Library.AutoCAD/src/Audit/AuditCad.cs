/*
 * Reads numeric deviation labels from drawing entities and draws a summary table back into the
 * drawing. Pick has the user choose one sample label, then a group of entities of the same DXF
 * class on the same layer. The entity ids go in a ResultBuffer to a LISP function called through
 * Application.Invoke, and ReadList and ReadGroup turn the nested list it returns into AuditValue
 * entries. Parse keeps only plain decimal text once MText formatting is stripped. Buffer and Write
 * turn nested object arrays back into LISP lists, and Insert draws an AuditReport as a Table in
 * the "Geo_Dev" style, with columns sized to their text.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace NORSAVAN.Library.Audit
{
    internal static class AuditCad
    {
        /// <summary>
        /// Used for both cell margins of the "Geo_Dev" style; the 0.4 added to each measured column
        /// width in Insert equals two such margins.
        /// </summary>
        private const double TableCellMargin = 0.2;

        /// <summary>
        /// Returns null when either prompt is cancelled, and throws when the sample or the group
        /// yields no parsable value. The sample only sets the filter and SampleHeight; its own
        /// values are not part of the result.
        /// </summary>
        internal static AuditGroup Pick(Document document, string name)
        {
            Editor editor = document.Editor;
            PromptEntityOptions sample = new("\nВыберите одну подпись отклонения как образец: ");
            sample.SetRejectMessage("\nВыберите блок, текст или мультивыноску.");
            sample.AddAllowedClass(typeof(BlockReference), false);
            sample.AddAllowedClass(typeof(DBText), false);
            sample.AddAllowedClass(typeof(MText), false);
            sample.AddAllowedClass(typeof(MLeader), false);
            PromptEntityResult sampleResult = editor.GetEntity(sample);
            if (sampleResult.Status != PromptStatus.OK) return null;

            string targetLayer;
            string targetClass;
            // An open-close transaction is enough here, since the sample is only read for its
            // layer.
            using (OpenCloseTransaction transaction = document.Database.TransactionManager.StartOpenCloseTransaction())
            {
                Entity entity = (Entity)transaction.GetObject(sampleResult.ObjectId, OpenMode.ForRead);
                targetLayer = entity.Layer;
                targetClass = sampleResult.ObjectId.ObjectClass.DxfName;
            }
            // The sample is read with withHeight set, so the LISP side is asked for text heights
            // as well.
            AuditGroup sample0 = ReadEntities(name, new[] { sampleResult.ObjectId }, true);
            if (sample0.Values.Length == 0) throw new ArgumentException("InvalidSample");

            // The filter matches the sample's DXF class exactly. The layer name is escaped so that
            // it is matched literally, not as a wildcard pattern.
            SelectionFilter filter = new(new[]
            {
                new TypedValue((int)DxfCode.Start, targetClass),
                new TypedValue((int)DxfCode.LayerName, EscapeFilter(targetLayer))
            });
            PromptSelectionOptions options = new()
            {
                MessageForAdding = "\nВыберите подписи группы и нажмите Enter: ",
                RejectObjectsFromNonCurrentSpace = true,
                RejectObjectsOnLockedLayers = true
            };
            PromptSelectionResult selection = editor.GetSelection(options, filter);
            if (selection.Status != PromptStatus.OK) return null;
            AuditGroup result = ReadEntities(name, selection.Value.GetObjectIds());
            if (result.Values.Length == 0) throw new ArgumentException("NoValues");
            // Max over nullable heights skips nulls, so SampleHeight is null when no sample value
            // carried a valid height.
            return result with { SampleHeight = sample0.Values.Max(value => value.TextHeight) };
        }

        /// <summary>
        /// Puts a backquote before each wildcard character that selection filters treat as special.
        /// For example, layer "A-1" becomes "A`-1".
        /// </summary>
        private static string EscapeFilter(string text)
        {
            return string.Concat(text.Select(character => "*?[]#@.~,-`".Contains(character) ? "`" + character : character.ToString()));
        }

        /// <summary>
        /// Builds the call as a function name followed by one list of entity ids. The reply is then
        /// read as a list of records.
        /// </summary>
        private static AuditGroup ReadEntities(string name, ObjectId[] ids, bool withHeight = false)
        {
            using ResultBuffer buffer = new(
                new TypedValue((int)LispDataType.Text, withHeight ? "NORSAVAN:AuditReadSample" : "NORSAVAN:AuditRead"),
                new TypedValue((int)LispDataType.ListBegin));
            foreach (ObjectId id in ids)
                buffer.Add(new TypedValue((int)LispDataType.ObjectId, id));
            buffer.Add(new TypedValue((int)LispDataType.ListEnd));
            using ResultBuffer result = (ResultBuffer)Autodesk.AutoCAD.ApplicationServices.Core.Application.Invoke(buffer);
            List<object> root = ReadList(result);
            // A reply that is a single nested list is unwrapped, so both ((r1 r2)) and (r1 r2) are
            // read as the records r1 and r2.
            return ReadGroup(name, root.Count == 1 && root[0] is List<object> records ? records : root, false);
        }

        /// <summary>
        /// Each record is a list of entries of the form (kind unit text [height]). Entries of any
        /// other shape, or whose text does not parse, are dropped. A record that adds no value,
        /// including one that is not a list, counts as skipped.
        /// </summary>
        internal static AuditGroup ReadGroup(string name, List<object> records, bool combine)
        {
            List<AuditValue> values = new();
            int skipped = 0;
            foreach (object rawRecord in records)
            {
                int previous = values.Count;
                if (rawRecord is List<object> record)
                foreach (object rawEntry in record)
                    if (rawEntry is List<object> entry &&
                        entry.Count is 3 or 4 &&
                        entry[0] is string kind &&
                        entry[1] is string unit &&
                        entry[2] is string text &&
                        Parse(text) is { } parsed)
                        values.Add(new AuditValue(kind, unit, parsed, entry.Count == 4 ? PositiveHeight(entry[3]) : null));
                // Comparing the count before and after the record detects records that contributed
                // nothing.
                if (previous == values.Count) skipped++;
            }
            return new AuditGroup(name, values.ToArray(), skipped, combine);
        }

        /// <summary>
        /// Strips MText codes and braces, turns "\U+00B1" and "%%p" into ±, and turns the Unicode
        /// minus and the comma into their ASCII forms. A leading ± is accepted only on zero: "±0"
        /// gives 0, while "±5" gives null. NaN and infinite results also give null.
        /// </summary>
        private static double? Parse(string text)
        {
            string normalized = FrameworkCompat.Replace(
                    FrameworkCompat.Replace(MTextFormat.Replace(text, "").Trim(), "\\U+00B1", "±", StringComparison.OrdinalIgnoreCase),
                    "%%p", "±", StringComparison.OrdinalIgnoreCase)
                .Replace('−', '-')
                .Replace(',', '.');
            // The comma was already turned into a dot above, so "1,5" reaches this check as "1.5".
            if (!DecimalText.IsMatch(normalized)) return null;
            bool plusMinus = normalized.StartsWith("±", StringComparison.Ordinal);
            if (plusMinus) normalized = normalized.Substring(1);
            return double.TryParse(normalized, NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out double value) &&
                FrameworkCompat.IsFinite(value) && !(plusMinus && value != 0)
                ? value
                : null;
        }

        /// <summary>
        /// Accepts only double, int or short, the numeric types a LISP reply carries. Anything
        /// else, null included, throws.
        /// </summary>
        internal static double Number(object value)
        {
            return value is double or int or short
                ? Convert.ToDouble(value, CultureInfo.InvariantCulture)
                : throw new ArgumentException("InvalidNumber");
        }

        /// <summary>
        /// Unlike Number, a value that is not numeric gives null instead of throwing. Zero,
        /// negative or non-finite heights also give null.
        /// </summary>
        internal static double? PositiveHeight(object value)
        {
            if (value is not (double or int or short)) return null;
            double number = Number(value);
            return AuditHeightSettings.IsValid(number) ? number : null;
        }

        /// <summary>
        /// Only 0 and 1 are accepted. Any other number throws, so 2 is rejected rather than read as
        /// true.
        /// </summary>
        internal static bool Flag(object value)
        {
            double number = Number(value);
            return number == 0 ? false : number == 1 ? true : throw new ArgumentException("InvalidFlag");
        }

        /// <summary>
        /// Rebuilds nesting with a stack whose bottom list is the result. For example, ListBegin,
        /// "a", ListEnd gives a result holding one list ["a"]. A stray ListEnd or an unclosed
        /// ListBegin throws, and a null buffer gives an empty list.
        /// </summary>
        internal static List<object> ReadList(ResultBuffer buffer)
        {
            Stack<List<object>> lists = new();
            lists.Push(new List<object>());
            if (buffer is not null)
            {
                foreach (TypedValue value in buffer)
                switch ((LispDataType)value.TypeCode)
                {
                    case LispDataType.ListBegin:
                        List<object> child = new();
                        lists.Peek().Add(child);
                        lists.Push(child);
                        break;
                    case LispDataType.ListEnd:
                        if (lists.Count < 2) throw new ArgumentException("InvalidList");
                        lists.Pop();
                        break;
                    case LispDataType.Nil:
                        lists.Peek().Add(null);
                        break;
                    default:
                        lists.Peek().Add(value.Value);
                        break;
                }
            }
            if (lists.Count != 1) throw new ArgumentException("InvalidList");
            return lists.Pop();
        }

        /// <summary>
        /// The outer array becomes a list itself, so the buffer always begins with ListBegin.
        /// </summary>
        internal static ResultBuffer Buffer(object[] output)
        {
            ResultBuffer result = new();
            Write(result, output);
            return result;
        }

        /// <summary>
        /// Arrays recurse into nested lists. Strings, ints, doubles and ObjectIds map to their LISP
        /// types, and any other value, null included, is written as Nil.
        /// </summary>
        private static void Write(ResultBuffer buffer, object value)
        {
            if (value is object[] items)
            {
                buffer.Add(new TypedValue((int)LispDataType.ListBegin));
                foreach (object item in items) Write(buffer, item);
                buffer.Add(new TypedValue((int)LispDataType.ListEnd));
                return;
            }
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
        /// Row 0 is a merged title, row 1 holds the headers, and the data rows follow, which gives
        /// Rows.Length + 2 rows. The table goes into the current space. When textHeight is null,
        /// the drawing's TEXTSIZE is used.
        /// </summary>
        internal static ObjectId Insert(Database database, AuditReport report, Point3d point, Vector3d direction, double? textHeight = null)
        {
            using Transaction transaction = database.TransactionManager.StartTransaction();
            BlockTableRecord modelSpace = (BlockTableRecord)transaction.GetObject(database.CurrentSpaceId, OpenMode.ForWrite);
            using Table table = new();
            table.SetDatabaseDefaults(database);
            table.TableStyle = EnsureTableStyle(database, transaction);
            table.Position = point;
            table.Direction = direction;
            table.SetSize(report.Rows.Length + 2, report.Headers.Length);
            double height = textHeight ?? database.Textsize;
            table.Rows[0].IsMergeAllEnabled = false;
            table.IsTitleSuppressed = false;
            table.IsHeaderSuppressed = false;
            table.MergeCells(CellRange.Create(table, 0, 0, 0, report.Headers.Length - 1));
            table.Cells[0, 0].TextString = "Таблица анализа по отклонениям";
            table.Cells[0, 0].TextHeight = height;
            table.Cells[0, 0].Alignment = CellAlignment.MiddleCenter;
            using MText measure = new();
            measure.SetDatabaseDefaults(database);
            measure.TextHeight = height;
            measure.Width = 0;
            for (int col = 0; col < report.Headers.Length; col++)
            {
                // Every column is at least 8 text heights wide.
                double width = 8 * height;
                // The header is placed first so that it lines up with table row 1, and data row i
                // with table row i + 2.
                string[] cells = report.Rows.Select(row => row[col]).Prepend(report.Headers[col]).ToArray();
                for (int row = 0; row < cells.Length; row++)
                {
                    Cell cell = table.Cells[row + 1, col];
                    string text = EscapeCell(cells[row]);
                    cell.TextString = text;
                    cell.Alignment = CellAlignment.MiddleCenter;
                    cell.TextHeight = height;
                    // A cell with no style of its own is measured with the drawing's current text
                    // style.
                    ObjectId cellTextStyle = cell.Contents[0].TextStyleId;
                    measure.TextStyleId = cellTextStyle.IsNull ? database.Textstyle : cellTextStyle;
                    measure.Contents = text;
                    // The padding is two margins plus a quarter height. For example, at height 2.5
                    // a text 30 wide gives 30 + 0.4 + 0.625 = 31.025, which exceeds the minimum of
                    // 20.
                    width = Math.Max(width, measure.ActualWidth + 0.4 + 0.25 * height);
                }
                table.Columns[col].Width = width;
            }
            // Every row, the title included, gets a height of three text heights.
            table.SetRowHeight(3 * height);
            table.GenerateLayout();
            ObjectId id = modelSpace.AppendEntity(table);
            transaction.AddNewlyCreatedDBObject(table, true);
            transaction.Commit();
            return id;
        }

        /// <summary>
        /// Removes MText codes that take an argument ending in ";" (font, height, width and the
        /// like), the underline, overline and strike toggles, and grouping braces.
        /// </summary>
        private static readonly Regex MTextFormat = new(@"\\[cCfFhHwWtTqQaAp][^;]*;|\\[lLoOkK]|[{}]", RegexOptions.CultureInvariant);
        /// <summary>
        /// Allows an optional sign or ±, then digits with an optional fraction, or a fraction with
        /// no leading digit. "12.", ".5" and "-3" match; "1.2.3" and "" do not.
        /// </summary>
        private static readonly Regex DecimalText = new(@"^[+\-±]?(?:[0-9]+(?:[.,][0-9]*)?|[.,][0-9]+)$", RegexOptions.CultureInvariant);

        /// <summary>
        /// Reuses the "Geo_Dev" style when it exists, opening it for write only when its margins
        /// differ from TableCellMargin. Otherwise a new style with those margins is posted under
        /// that name.
        /// </summary>
        private static ObjectId EnsureTableStyle(Database database, Transaction transaction)
        {
            DBDictionary dictionary = (DBDictionary)transaction.GetObject(database.TableStyleDictionaryId, OpenMode.ForRead);
            if (dictionary.Contains("Geo_Dev"))
            {
                ObjectId styleId = dictionary.GetAt("Geo_Dev");
                TableStyle existingStyle = (TableStyle)transaction.GetObject(styleId, OpenMode.ForRead);
                if (existingStyle.HorizontalCellMargin != TableCellMargin ||
                    existingStyle.VerticalCellMargin != TableCellMargin)
                {
                    existingStyle = (TableStyle)transaction.GetObject(styleId, OpenMode.ForWrite);
                    existingStyle.HorizontalCellMargin = TableCellMargin;
                    existingStyle.VerticalCellMargin = TableCellMargin;
                }
                return styleId;
            }
            TableStyle style = new()
            {
                HorizontalCellMargin = TableCellMargin,
                VerticalCellMargin = TableCellMargin
            };
            try
            {
                ObjectId identifier = style.PostTableStyleToDatabase(database, "Geo_Dev");
                transaction.AddNewlyCreatedDBObject(style, true);
                return identifier;
            }
            finally
            {
                style.Dispose();
            }
        }

        /// <summary>
        /// Backslashes and braces are escaped so MText does not read them as codes, and % becomes
        /// \U+0025 so "%%" sequences are not read as symbols. Line breaks become spaces, so "50%\n"
        /// turns into "50\U+0025 ".
        /// </summary>
        private static string EscapeCell(string text)
        {
            return text.Replace("\\", "\\\\").Replace("{", "\\{").Replace("}", "\\}")
                .Replace("%", "\\U+0025").Replace("\r", " ").Replace("\n", " ");
        }
    }
}
