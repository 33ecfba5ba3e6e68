/*
 * Provides two manual diagnostics for nanoCAD. ShowInputTest opens a WPF dialog through
 * NanoWpfInput, where a button asks for a plan distance picked in the drawing. Its status line
 * reports each pick and keeps the last successful value. ReadScale takes one block reference id
 * and returns the nominal scale from NanoNominalScale next to the entity's effective ScaleFactors
 * as a LISP list. Failures are reported as a Status/Message list.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using NORSAVAN.Common.Media;
using NORSAVAN.Library.CadUtils;
using NORSAVAN.Library.Nano25.Adapters;
using Teigha.DatabaseServices;
using Teigha.Runtime;
using Teigha.Geometry;
using Colors = System.Windows.Media.Colors;
using Application = HostMgd.ApplicationServices.Application;
using FormControls = System.Windows.Forms.Control;
using RectangleDouble = System.Windows.Rect;

namespace NORSAVAN.Library.Nano25;

/// <summary>
/// Manual smoke tests for numeric input on nanoCAD .NET.
/// They intentionally expose no ribbon or toolbar entry.
/// </summary>
public sealed class TrialDiagnostics
{
    [CommandMethod("NORSAVAN_NC25_INPUT_TEST")]
    public static void ShowInputTest()
    {
        var panel = new StackPanel { Margin = new Thickness(18) };
        var input = new TextBox { Text = "Эту строку нужно сохранить", Margin = new Thickness(0, 0, 0, 12) };
        var status = new TextBlock { Text = "Расстояние ещё не выбрано.", TextWrapping = TextWrapping.Wrap };
        var pick = new Button { Content = "Выбрать расстояние в чертеже", Margin = new Thickness(0, 0, 0, 12) };
        var close = new Button { Content = "Закрыть", Margin = new Thickness(0, 12, 0, 0), IsCancel = true };
        var window = new Window
        {
            Title = "BD Deviation — пробный ввод nanoCAD 25", Width = 420,
            SizeToContent = SizeToContent.Height, ResizeMode = ResizeMode.NoResize, Content = panel
        };
        // The click handler captures this variable, so the last successful pick survives later
        // cancelled picks.
        double? previous = null;
        pick.Click += (_, _) => {
            // A null result is treated as a cancel and leaves previous unchanged. For example,
            // picking 12.5 and then cancelling shows the cancel prefix followed by 12.5.
            var value = DistanceProvider.PickPlanDistance(window);
            if (value.HasValue) previous = value;
            // G15 with the current culture prints up to 15 significant digits, so 1234.5 prints as
            // 1234,5 under a culture that uses a decimal comma.
            status.Text = (value.HasValue ? "Выбрано: " : "Отмена; прежнее значение: ") +
                (previous?.ToString("G15", CultureInfo.CurrentCulture) ?? "не задано");
        };
        close.Click += (_, _) => window.Close();
        panel.Children.Add(input); panel.Children.Add(pick); panel.Children.Add(status); panel.Children.Add(close);
        NanoWpfInput.ShowDialog(window);
    }

    /// <summary>
    /// Reads the nominal and effective scale vectors of one AcDbBlockReference;
    /// rotation and layer handling remain out of scope.
    /// </summary>
    [LispFunction("NORSAVAN_NC25_SCALE")]
    public static ResultBuffer? ReadScale(ResultBuffer? arguments)
    {
        try
        {
            var values = arguments?.AsArray();
            // ReadScale requires exactly one argument typed as an object id that is neither null
            // nor erased. Any mismatch yields ExpectedOneBlockEntity.
            if (values is not { Length: 1 } || values[0].TypeCode != (short)LispDataType.ObjectId
                || values[0].Value is not ObjectId blockId
                || blockId.IsNull || blockId.IsErased)
                return Error("ExpectedOneBlockEntity");

            var document = Application.DocumentManager.MdiActiveDocument;
            // The id must belong to the active document's database, otherwise the reply is
            // WrongDocument.
            if (document?.Database != blockId.Database) return Error("WrongDocument");

            // An open-close transaction only reads here and nothing is committed. Disposing the
            // transaction closes the block again.
            using var transaction = document.Database.TransactionManager.StartOpenCloseTransaction();
            if (transaction.GetObject(blockId, OpenMode.ForRead) is not BlockReference block)
                return Error("NotBlockReference");

            var nominal = NanoNominalScale.Read(block);
            // ScaleFactors is read directly from the entity, independently of the nominal reader,
            // so the reply carries both vectors side by side.
            var effective = block.ScaleFactors;
            var values2 = new List<TypedValue> { new((int)LispDataType.ListBegin) };
            TextPair(values2, "Status", "OK");
            ScalePair(values2, "Nominal", nominal);
            ScalePair(values2, "Effective", effective);
            values2.Add(new TypedValue((int)LispDataType.ListEnd));
            return new ResultBuffer(values2.ToArray());
        }
        catch (Teigha.Runtime.Exception error) { return Error("CAD:" + error.ErrorStatus); }
        catch (System.Exception error) when (error is ArgumentException || error is InvalidOperationException
            || error is NotSupportedException)
        {
            // Only argument, invalid-operation and not-supported exceptions become Message
            // entries. Any other exception propagates to the caller.
            return Error(error.Message);
        }
    }

    /// <summary>
    /// Error replies here use Message as their key, unlike the ErrorCode key used by the dimension
    /// style functions.
    /// </summary>
    static ResultBuffer Error(string message)
    {
        var values = new List<TypedValue> { new((int)LispDataType.ListBegin) };
        TextPair(values, "Status", "Error"); TextPair(values, "Message", message);
        values.Add(new TypedValue((int)LispDataType.ListEnd));
        return new ResultBuffer(values.ToArray());
    }

    static void TextPair(List<TypedValue> values, string key, string value)
    {
        values.Add(new TypedValue((int)LispDataType.ListBegin));
        values.Add(new TypedValue((int)LispDataType.Text, key));
        values.Add(new TypedValue((int)LispDataType.Text, value));
        values.Add(new TypedValue((int)LispDataType.ListEnd));
    }

    /// <summary>
    /// Each vector is written as (key (x y z)) with double values, for example ("Nominal" (1.0 2.0
    /// 1.0)).
    /// </summary>
    static void ScalePair(List<TypedValue> values, string key, Scale3d scale)
    {
        values.Add(new TypedValue((int)LispDataType.ListBegin));
        values.Add(new TypedValue((int)LispDataType.Text, key));
        values.Add(new TypedValue((int)LispDataType.ListBegin));
        foreach (var coordinate in new[] { scale.X, scale.Y, scale.Z })
            values.Add(new TypedValue((int)LispDataType.Double, coordinate));
        values.Add(new TypedValue((int)LispDataType.ListEnd));
        values.Add(new TypedValue((int)LispDataType.ListEnd));
    }
}
