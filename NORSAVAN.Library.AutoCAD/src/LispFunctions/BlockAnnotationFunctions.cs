/*
 * Exposes LISP-callable block functions that turn flat AutoCAD result buffers into typed
 * arguments, pass them to block services and return a status string instead of throwing. Each
 * entry point checks the active document and the argument shape, then calls one service inside a
 * try block. There, AutoCAD exceptions become "CAD:" plus the error status and an
 * ArgumentException becomes its message, so the codes thrown by the parsing helpers reach LISP as
 * plain strings. The helpers share a cursor index passed by reference, so each read moves past
 * exactly the values it consumed.
 */
using System;
using System.Collections.Generic;

using NORSAVAN.Library.CadUtils;
using NORSAVAN.Library.LispFunctions;

using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.DatabaseServices;
using Autofac;
using System.IO;

namespace NORSAVAN.Library.LispFunctions
{
    public class BlockAnnotationFunctions
    {
        [LispFunction("NORSAVAN_EnsureArrowDefinition")]
        public string EnsureArrowDefinition(ResultBuffer arguments)
        {
            var document = Application.DocumentManager.MdiActiveDocument;
            if (document == null) return "NoDocument";
            var values = arguments?.AsArray();
            // Exactly one text argument is expected, and the service's own string result is
            // returned unchanged.
            if (values == null || values.Length != 1 || !(values[0].Value is string direction))
                return "InvalidArguments";
            try { return ArrowDefinitionService.Ensure(document.Database, direction); }
            catch (Autodesk.AutoCAD.Runtime.Exception ex) { return "CAD:" + ex.ErrorStatus; }
            catch (ArgumentException ex) { return ex.Message; }
        }

        [LispFunction("NORSAVAN_RebindDeviationBlock")]
        public string RebindDeviationBlock(ResultBuffer arguments)
        {
            var document = Application.DocumentManager.MdiActiveDocument;
            if (document == null) return "NoDocument";
            var values = arguments?.AsArray();
            // Argument layout is an entity id, a text, an edit count, that many triples of (block
            // name, replacement text, colour), then layout operations up to the end of the buffer.
            if (values == null || values.Length < 3 ||
                !(values[0].Value is ObjectId complete) ||
                !(values[1].Value is string outside)) return "InvalidArguments";
            try
            {
                int index = 2;
                double count = ReadNumber(values, ref index);
                // The count must be a whole, non-negative number whose triples fit in the
                // remaining values; the bound uses integer division, so with 10 values and index 3
                // at most (10-3)/3 = 2 edits are allowed.
                if (count < 0 || count != Math.Truncate(count) || count > (values.Length - index) / 3)
                    return "InvalidEditCount";
                // Names compare case-insensitively, so a name repeated in any casing makes Add
                // throw ArgumentException, and its framework message is returned as the result.
                var replacements = new Dictionary<string, Tuple<string, short>>(StringComparer.OrdinalIgnoreCase);
                for (int item = 0; item < count; item++)
                {
                    var name = Read<string>(values, ref index);
                    var replacement = Read<string>(values, ref index);
                    var colour = ReadNumber(values, ref index);
                    // Colour must be a whole number from -1 to 256, which keeps the cast to short
                    // in range.
                    if (colour < -1 || colour > 256 || colour != Math.Truncate(colour)) return "InvalidColour";
                    replacements.Add(name, Tuple.Create(replacement, (short)colour));
                }
                // Everything after the edit triples is parsed as layout operations; an empty tail
                // gives an empty list.
                var arrows = ReadVariantLayout(values, index);
                BlockVariantService.Rebind(document.Database, complete, outside, arrows, replacements);
                return "OK";
            }
            catch (Autodesk.AutoCAD.Runtime.Exception ex) { return "CAD:" + ex.ErrorStatus; }
            catch (ArgumentException ex) { return ex.Message; }
        }

        [LispFunction("NORSAVAN_EnsureDeviationBlockDefinition")]
        public string EnsureDeviationBlockDefinition(ResultBuffer arguments)
        {
            var document = Application.DocumentManager.MdiActiveDocument;
            if (document == null) return "NoDocument";
            var values = arguments?.AsArray();
            if (values == null || values.Length < 2 ||
                !(values[0].Value is string outside) ||
                !(values[1].Value is string qualitative) ||
                string.IsNullOrWhiteSpace(outside) || string.IsNullOrWhiteSpace(qualitative))
                return "InvalidArguments";
            try
            {
                var operations = ReadVariantLayout(values, 2);
                BlockVariantService.EnsureDefinition(document.Database, outside, qualitative, operations);
                return "OK";
            }
            catch (Autodesk.AutoCAD.Runtime.Exception ex) { return "CAD:" + ex.ErrorStatus; }
            catch (ArgumentException ex) { return ex.Message; }
        }

        /// <summary>
        /// Consumes every value from index to the end as a run of operations, each starting with a
        /// kind string that fixes what follows: Arrow takes a point and a rotation, Attribute takes
        /// a tag, a point and an alignment, and Frame takes eight numbers. A short or mistyped
        /// operation throws InvalidArguments or InvalidNumber from the readers.
        /// </summary>
        private static List<BlockVariantOperation> ReadVariantLayout(
            TypedValue[] values,
            int index)
        {
            var operations = new List<BlockVariantOperation>();
            while (index < values.Length)
            {
                var operation = new BlockVariantOperation
                {
                    Kind = Read<string>(values, ref index)
                };
                switch (operation.Kind)
                {
                    case "Arrow":
                        operation.Position = Read<Point3d>(values, ref index);
                        operation.Rotation = ReadNumber(values, ref index);
                        break;
                    case "Attribute":
                        operation.Tag = Read<string>(values, ref index);
                        operation.Position = Read<Point3d>(values, ref index);
                        double alignment = ReadNumber(values, ref index);
                        // Alignment must be a whole number from 6 to 14 and is shifted down by 5,
                        // so 6 maps to AttachmentPoint value 1 and 14 maps to 9.
                        if (alignment < 6 || alignment > 14 || alignment != Math.Truncate(alignment))
                            throw new ArgumentException("InvalidAlignment");
                        operation.Alignment = (AttachmentPoint)((int)alignment - 5);
                        break;
                    case "Frame":
                        operation.Frame = new Point2d[4];
                        // Reads four corners as x,y pairs; C# evaluates the two ReadNumber calls
                        // left to right, so x is consumed before y.
                        for (int point = 0; point < operation.Frame.Length; point++)
                            operation.Frame[point] = new Point2d(
                                ReadNumber(values, ref index),
                                ReadNumber(values, ref index));
                        break;
                    default:
                        // An unrecognised kind aborts the whole layout rather than being skipped.
                        throw new ArgumentException("InvalidLayoutOperation");
                }
                operations.Add(operation);
            }
            return operations;
        }

        /// <summary>
        /// Returns the value at index only if it exists and is of type T, and advances index only
        /// on success; both a past-the-end index and a type mismatch throw InvalidArguments.
        /// </summary>
        private static T Read<T>(TypedValue[] values, ref int index)
        {
            if (index >= values.Length || !(values[index].Value is T value))
                throw new ArgumentException("InvalidArguments");
            index++;
            return value;
        }

        /// <summary>
        /// Accepts a finite real or a 16-bit or 32-bit integer and widens it to double; NaN,
        /// infinity and any other type throw InvalidNumber, while a missing or null value throws
        /// InvalidArguments from Read.
        /// </summary>
        private static double ReadNumber(TypedValue[] values, ref int index)
        {
            object value = Read<object>(values, ref index);
            if (value is double number && !double.IsNaN(number) && !double.IsInfinity(number)) return number;
            if (value is short integer) return integer;
            if (value is int regular) return regular;
            throw new ArgumentException("InvalidNumber");
        }

        [LispFunction("NORSAVAN_SetBlockAnnotations")]
        public string SetBlockAnnotations(ResultBuffer arguments)
        {
            var values = arguments?.AsArray();
            // Unlike the other entry points, all arguments are checked here against LISP type
            // codes before the active document is looked up.
            if (values == null || values.Length < 2 || values[0].TypeCode != (short)LispDataType.Int16)
                return "InvalidArguments";
            int flag = Convert.ToInt32(values[0].Value);
            if (flag != 0 && flag != 1) return "InvalidFlag";
            int style = -1;
            int index = 1;
            // An Int16 in second position is the optional arrow style, 0 or 1; without it style
            // stays -1 and names start at position 1, so both (1 "A") and (1 0 "A") are accepted.
            if (values[1].TypeCode == (short)LispDataType.Int16)
            {
                style = Convert.ToInt32(values[1].Value);
                if (style != 0 && style != 1) return "InvalidArrowType";
                index = 2;
            }
            if (values.Length <= index) return "InvalidArguments";

            var names = new List<string>();
            for (int item = index; item < values.Length; item++)
            {
                // Every remaining value must be non-blank text, and a single bad entry rejects the
                // whole call.
                if (values[item].TypeCode != (short)LispDataType.Text ||
                    !(values[item].Value is string name) ||
                    string.IsNullOrWhiteSpace(name)) return "InvalidBlockName";
                names.Add(name);
            }

            var document = Application.DocumentManager.MdiActiveDocument;
            if (document == null) return "NoDocument";
            try
            {
                BlockAnnotationService.Set(document.Database, names, flag == 1, style);
                return "OK";
            }
            catch (Autodesk.AutoCAD.Runtime.Exception ex) { return "CAD:" + ex.ErrorStatus; }
            catch (ArgumentException ex) { return ex.Message; }
        }
    }
}
