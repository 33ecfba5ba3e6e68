/*
 * Exposes AutoLISP functions that check a flat argument list from the active drawing, decode it
 * into typed values and pass the work to the block services. Every outcome is returned as a status
 * string. Errors found up front return fixed codes such as "InvalidArguments". Errors found while
 * decoding are thrown as ArgumentException with the code as the message, and CAD exceptions become
 * "CAD:" plus their error status. Two of the functions share a decoder that turns the tail of the
 * list into layout operations, built on the cursor helpers Read and ReadNumber, which advance a
 * shared index as they consume items.
 */
using System;
using System.Collections.Generic;

using NORSAVAN.Library.CadUtils;
using HostMgd.ApplicationServices;
using Teigha.DatabaseServices;
using Teigha.Geometry;
using Teigha.Runtime;

using Exception = Teigha.Runtime.Exception;

namespace NORSAVAN.Library.LispFunctions;

/// <summary>
/// Предоставляет функции AutoLISP для определений блоков и их аннотативности.
/// </summary>
public class BlockAnnotationFunctions
{
    /// <summary>
    /// Создаёт при необходимости определение стрелки с указанным именем.
    /// </summary>
    [LispFunction("NORSAVAN_EnsureArrowDefinition")]
    public string EnsureArrowDefinition(ResultBuffer arguments)
    {
        Document document = Application.DocumentManager.MdiActiveDocument;

        if (document == null)
        {
            return "NoDocument";
        }

        // A null buffer gives null here, so a call with no arguments falls into the
        // InvalidArguments branch.
        TypedValue[] values = arguments?.AsArray();

        if (values == null || values.Length != 1 || values[0].Value is not string name)
        {
            return "InvalidArguments";
        }

        try
        {
            // The service's own result string is returned unchanged as the status.
            return ArrowDefinitionService.Ensure(document.Database, name);
        }
        catch (Exception exception)
        {
            // Exception is the Teigha runtime exception through the alias, so only CAD failures
            // reach this branch; an ArgumentException is caught by the next clause, which returns
            // its message as the status.
            return "CAD:" + exception.ErrorStatus;
        }
        catch (ArgumentException exception)
        {
            return exception.Message;
        }
    }

    /// <summary>
    /// Переназначает вставку блока на вариант определения с изменёнными атрибутами.
    /// </summary>
    [LispFunction("NORSAVAN_RebindDeviationBlock")]
    public string RebindDeviationBlock(ResultBuffer arguments)
    {
        Document document = Application.DocumentManager.MdiActiveDocument;

        if (document == null)
        {
            return "NoDocument";
        }

        TypedValue[] values = arguments?.AsArray();

        // Формат: вставка блока, имя блока, число правок атрибутов, правки (тег, текст, цвет), затем описание компоновки.
        if (values == null
            || values.Length < 3
            || values[0].Value is not ObjectId reference
            || values[1].Value is not string blockName)
        {
            return "InvalidArguments";
        }

        try
        {
            int index = 2;
            // Decoding starts after the entity and block name; each read advances index, which
            // ends up pointing past the edit count.
            double editCount = ReadNumber(values, ref index);

            // The count must be a whole, non-negative number no larger than the remaining items
            // divided by three, using integer division: with 10 items and index 3, (10 - 3) / 3 =
            // 2, so at most two edits fit.
            if (editCount < 0 || editCount != Math.Truncate(editCount) || editCount > (values.Length - index) / 3)
            {
                return "InvalidEditCount";
            }

            // Tags are compared ignoring case, so "A" and "a" count as the same tag; a repeated
            // tag makes Add throw ArgumentException, whose message the catch below returns.
            Dictionary<string, Tuple<string, short>> edits = new(StringComparer.OrdinalIgnoreCase);

            for (int edit = 0; edit < editCount; edit++)
            {
                string tag = Read<string>(values, ref index);
                string text = Read<string>(values, ref index);
                double colour = ReadNumber(values, ref index);

                // The colour must be a whole number from -1 to 256, so the cast to short loses
                // nothing.
                if (colour < -1 || colour > 256 || colour != Math.Truncate(colour))
                {
                    return "InvalidColour";
                }

                edits.Add(tag, Tuple.Create(text, (short)colour));
            }

            // Whatever follows the edits is read as the layout; if nothing remains, the layout
            // list is empty.
            List<BlockVariantOperation> layout = ReadVariantLayout(values, index);
            BlockVariantService.Rebind(document.Database, reference, blockName, layout, edits);
            return "OK";
        }
        catch (Exception exception)
        {
            return "CAD:" + exception.ErrorStatus;
        }
        catch (ArgumentException exception)
        {
            return exception.Message;
        }
    }

    /// <summary>
    /// Создаёт при необходимости определение блока по базовому блоку и описанию компоновки.
    /// </summary>
    [LispFunction("NORSAVAN_EnsureDeviationBlockDefinition")]
    public string EnsureDeviationBlockDefinition(ResultBuffer arguments)
    {
        Document document = Application.DocumentManager.MdiActiveDocument;

        if (document == null)
        {
            return "NoDocument";
        }

        TypedValue[] values = arguments?.AsArray();

        if (values == null
            || values.Length < 2
            || values[0].Value is not string definitionName
            || values[1].Value is not string sourceName
            || string.IsNullOrWhiteSpace(definitionName)
            || string.IsNullOrWhiteSpace(sourceName))
        {
            return "InvalidArguments";
        }

        try
        {
            // The layout starts directly after the two names; with exactly two arguments it is
            // empty and the definition is ensured with no operations.
            List<BlockVariantOperation> layout = ReadVariantLayout(values, 2);
            BlockVariantService.EnsureDefinition(document.Database, sourceName, definitionName, layout);
            return "OK";
        }
        catch (Exception exception)
        {
            return "CAD:" + exception.ErrorStatus;
        }
        catch (ArgumentException exception)
        {
            return exception.Message;
        }
    }

    /// <summary>
    /// Consumes items from index to the end, each operation being a kind string followed by its
    /// fields; a missing or mistyped field throws InvalidArguments or InvalidNumber, and an unknown
    /// kind throws InvalidLayoutOperation, so one bad operation rejects the whole layout.
    /// </summary>
    private static List<BlockVariantOperation> ReadVariantLayout(TypedValue[] values, int index)
    {
        List<BlockVariantOperation> operations = new();

        while (index < values.Length)
        {
            BlockVariantOperation operation = new() { Kind = Read<string>(values, ref index) };

            switch (operation.Kind)
            {
                case "Arrow":
                    // An arrow takes its insertion point, then its rotation.
                    operation.Position = Read<Point3d>(values, ref index);
                    operation.Rotation = ReadNumber(values, ref index);
                    break;

                case "Attribute":
                {
                    operation.Tag = Read<string>(values, ref index);
                    operation.Position = Read<Point3d>(values, ref index);
                    double alignment = ReadNumber(values, ref index);

                    // Only whole values from 6 to 14 are accepted; subtracting 5 maps them onto
                    // AttachmentPoint values 1 to 9, so 6 becomes 1 and 14 becomes 9.
                    if (alignment < 6 || alignment > 14 || alignment != Math.Truncate(alignment))
                    {
                        throw new ArgumentException("InvalidAlignment");
                    }

                    operation.Alignment = (AttachmentPoint)((int)alignment - 5);
                    break;
                }

                case "Frame":
                    // A frame takes four corners, each read as two numbers.
                    operation.Frame = new Point2d[4];

                    for (int corner = 0; corner < operation.Frame.Length; corner++)
                    {
                        // C# evaluates constructor arguments left to right, so the first number
                        // read is X and the second is Y.
                        operation.Frame[corner] = new Point2d(ReadNumber(values, ref index), ReadNumber(values, ref index));
                    }

                    break;

                default:
                    throw new ArgumentException("InvalidLayoutOperation");
            }

            operations.Add(operation);
        }

        return operations;
    }

    /// <summary>
    /// Returns the item at index if it is a T and moves index past it; index moves even when the
    /// type check fails, and reading past the end throws InvalidArguments.
    /// </summary>
    private static T Read<T>(TypedValue[] values, ref int index)
    {
        if (index < values.Length && values[index++].Value is T value)
        {
            return value;
        }

        throw new ArgumentException("InvalidArguments");
    }

    private static double ReadNumber(TypedValue[] values, ref int index)
    {
        // Read<object> rejects a null value as well as the end of the list.
        object value = Read<object>(values, ref index);

        // Doubles must be finite; NaN or infinity also fails the later checks and ends in
        // InvalidNumber.
        if (value is double number && !double.IsNaN(number) && !double.IsInfinity(number))
        {
            return number;
        }

        // LISP integers may arrive as short or int, and both widen to double without loss.
        if (value is short shortNumber)
        {
            return shortNumber;
        }

        if (value is int intNumber)
        {
            return intNumber;
        }

        throw new ArgumentException("InvalidNumber");
    }

    /// <summary>
    /// Устанавливает аннотативность указанных определений блоков.
    /// </summary>
    [LispFunction("NORSAVAN_SetBlockAnnotations")]
    public string SetBlockAnnotations(ResultBuffer arguments)
    {
        TypedValue[] values = arguments?.AsArray();

        // Формат: флаг обработки, необязательный флаг типа стрелки, затем имена блоков.
        if (values == null || values.Length < 2 || values[0].TypeCode != (short)LispDataType.Int16)
        {
            return "InvalidArguments";
        }

        int flag = Convert.ToInt32(values[0].Value);

        if (flag != 0 && flag != 1)
        {
            return "InvalidFlag";
        }

        // -1 means no arrow type was given; an Int16 in the second position is taken as the arrow
        // type, and anything else as the first block name.
        int arrowType = -1;
        int nameIndex = 1;

        if (values[1].TypeCode == (short)LispDataType.Int16)
        {
            arrowType = Convert.ToInt32(values[1].Value);

            if (arrowType != 0 && arrowType != 1)
            {
                return "InvalidArrowType";
            }

            nameIndex = 2;
        }

        // At least one block name must follow the flags, so (1 0) alone is rejected.
        if (values.Length <= nameIndex)
        {
            return "InvalidArguments";
        }

        List<string> blockNames = new();

        for (int index = nameIndex; index < values.Length; index++)
        {
            if (values[index].TypeCode != (short)LispDataType.Text
                || values[index].Value is not string name
                || string.IsNullOrWhiteSpace(name))
            {
                return "InvalidBlockName";
            }

            blockNames.Add(name);
        }

        Document document = Application.DocumentManager.MdiActiveDocument;

        if (document == null)
        {
            return "NoDocument";
        }

        try
        {
            // The 0/1 flag is passed as a bool, and the arrow type as -1, 0 or 1.
            BlockAnnotationService.Set(
                document.Database,
                blockNames,
                flag == 1,
                arrowType);

            return "OK";
        }
        catch (Exception exception)
        {
            return "CAD:" + exception.ErrorStatus;
        }
        catch (ArgumentException exception)
        {
            return exception.Message;
        }
    }
}
