/*
 * Exposes a LISP function that opens the actual-dimension dialog. DimensionActualBuffer.Read
 * parses the LISP argument list into a tree of nested lists and scalars, and that tree is handed
 * to the view model. After the dialog closes, a result tree is written back as a ResultBuffer. The
 * buffer helpers map ListBegin/ListEnd pairs to List<object>, and map Nil, T, text, 16/32-bit
 * integers and doubles to C# values and back. Access is checked before any window is created.
 */
using NORSAVAN.Common.Media;
using NORSAVAN.Library.Autofac;
using NORSAVAN.Library.CadUtils;
using NORSAVAN.Library.ViewModels.Dimension;
using NORSAVAN.Library.Views.Dimension;
using System;
using System.Collections.Generic;
using Teigha.DatabaseServices;
using Teigha.Runtime;

namespace NORSAVAN.Library.LispFunctions
{
    public sealed class DimensionActualDialogFunctions
    {
        [LispFunction("NORSAVAN_DialDimAddActual")]
        public ResultBuffer Show(ResultBuffer arguments)
        {
            // Returns nil to LISP without showing anything when the subscription check denies
            // access.
            if (!SubscriptionFunctions.EnsureAccess().Allowed) return null;
            // The view model gets the parsed argument tree plus two colour lookups. The tree must
            // be a list, or Read throws ArgumentException before the dialog opens.
            var context = new DimensionActualViewModel(
                DimensionActualBuffer.Read(arguments),
                index => ColorProvider.GetIndexedPreview(index),
                ColorProvider.GetColor);
            // Canvas background and border follow the host's current display colour and grid
            // setting.
            var display = new DisplayUtils();
            context.CanvasBackgroundColor = display.Color;
            context.IsCanvasBorderVisible = display.IsEnableGrid;
            var window = new DimensionActualWindow { DataContext = context };
            // Owning the WPF window by the host main window keeps the dialog tied to the CAD
            // window. The Process object is disposed right after the owner is set.
            using (var process = System.Diagnostics.Process.GetCurrentProcess())
                new System.Windows.Interop.WindowInteropHelper(window).Owner = process.MainWindowHandle;
            var applied = Nano25.Adapters.NanoWpfInput.ShowDialog(window) == true;
            // Nil is returned only when the dialog was cancelled and nothing was saved. A cancel
            // after saving still reports the saved state.
            if (!applied && context.SavedState == null) return null;
            // The result is a list of three (name value) pairs, and State is nil unless applied.
            // For example, a cancel after saving yields Apply 0, State nil and the saved state.
            return DimensionActualBuffer.Write(new List<object>
            {
                new List<object> { "Apply", applied ? 1 : 0 },
                new List<object> { "State", applied ? (object)context.CreateState() : null },
                new List<object> { "SavedState", context.SavedState }
            });
        }
    }

    /// <summary>
    /// Converts between flat LISP result buffers and a C# tree of List&lt;object&gt;, null, true,
    /// string, int and double.
    /// </summary>
    public static class DimensionActualBuffer
    {
        public static object Read(ResultBuffer buffer)
        {
            var values = buffer.AsArray();
            var index = 0;
            // Read parses exactly one node from the start. Leftover values or a non-list root make
            // the arguments invalid: ListBegin, Text, ListEnd, Int32 stops at index 3 of 4 and
            // throws.
            var value = Node(values, ref index);
            if (index != values.Length || !(value is List<object>)) throw new ArgumentException("InvalidDialogArguments");
            return value;
        }

        /// <summary>
        /// Recursive descent: index is advanced past the node consumed, so the caller continues
        /// where this call stopped.
        /// </summary>
        private static object Node(TypedValue[] values, ref int index)
        {
            if (index >= values.Length) throw new ArgumentException("UnclosedDialogList");
            var value = values[index++];
            if (value.TypeCode == (int)LispDataType.ListBegin)
            {
                var list = new List<object>();
                while (index < values.Length && values[index].TypeCode != (int)LispDataType.ListEnd) list.Add(Node(values, ref index));
                // Running out of values before ListEnd means the list is unbalanced.
                if (index >= values.Length) throw new ArgumentException("UnclosedDialogList");
                index++;
                return list;
            }
            if (value.TypeCode == (int)LispDataType.Nil) return null;
            if (value.TypeCode == (int)LispDataType.T_atom) return true;
            if (value.TypeCode == (int)LispDataType.Text) return (string)value.Value;
            // Int16 and Int32 both become int, so a round trip through Write emits Int32.
            if (value.TypeCode == (int)LispDataType.Int16 || value.TypeCode == (int)LispDataType.Int32) return Convert.ToInt32(value.Value);
            if (value.TypeCode == (int)LispDataType.Double) return Convert.ToDouble(value.Value);
            throw new ArgumentException("UnsupportedDialogValue:" + value.TypeCode);
        }

        public static ResultBuffer Write(object tree)
        {
            var values = new List<TypedValue>();
            Add(values, tree);
            return new ResultBuffer(values.ToArray());
        }

        /// <summary>
        /// Mirror of Node: a list becomes ListBegin, its items in order, then ListEnd.
        /// </summary>
        private static void Add(List<TypedValue> output, object value)
        {
            if (value is List<object> list)
            {
                output.Add(new TypedValue((int)LispDataType.ListBegin));
                foreach (var item in list) Add(output, item);
                output.Add(new TypedValue((int)LispDataType.ListEnd));
                return;
            }
            if (value == null) output.Add(new TypedValue((int)LispDataType.Nil));
            else if (value is bool resultValue) output.Add(new TypedValue(resultValue ? (int)LispDataType.T_atom : (int)LispDataType.Nil));
            else if (value is string text) output.Add(new TypedValue((int)LispDataType.Text, text));
            else if (value is int number) output.Add(new TypedValue((int)LispDataType.Int32, number));
            else if (value is double real) output.Add(new TypedValue((int)LispDataType.Double, real));
            else throw new ArgumentException("UnsupportedDialogValue");
        }
    }
}
