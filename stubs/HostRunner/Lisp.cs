// Stand-in for the nanoCAD host (not the real program): a small LISP reader, printer and
// evaluator, enough to drive the plug-in's functions from a script.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Teigha.DatabaseServices;
using Teigha.Geometry;

namespace NanoCad.HostRunner
{
    internal sealed class Symbol
    {
        private static readonly Dictionary<string, Symbol> Table = new Dictionary<string, Symbol>(StringComparer.OrdinalIgnoreCase);
        private Symbol(string name) { Name = name; }
        public string Name { get; }
        public static Symbol Of(string name) => Table.TryGetValue(name, out var s) ? s : Table[name] = new Symbol(name.ToUpperInvariant());
        public static readonly Symbol T = Of("T");
        public override string ToString() => Name;
    }

    /// <summary>
    /// A dotted pair such as (8 . "0"); a proper list is a List&lt;object&gt;, nil is null.
    /// </summary>
    internal sealed class Pair
    {
        public Pair(object car, object cdr) { Car = car; Cdr = cdr; }
        public object Car { get; }
        public object Cdr { get; }
    }

    internal sealed class LispError : Exception
    {
        public LispError(string message) : base(message) { }
    }

    internal static class Reader
    {
        public static IEnumerable<object> ReadAll(string text)
        {
            int i = 0;
            while (true)
            {
                SkipSpace(text, ref i);
                if (i >= text.Length) yield break;
                yield return Read(text, ref i);
            }
        }

        private static void SkipSpace(string text, ref int i)
        {
            while (i < text.Length)
            {
                if (char.IsWhiteSpace(text[i])) i++;
                else if (text[i] == ';') while (i < text.Length && text[i] != '\n') i++;
                else break;
            }
        }

        private static object Read(string text, ref int i)
        {
            SkipSpace(text, ref i);
            if (i >= text.Length) throw new LispError("malformed list on input");
            char c = text[i];
            if (c == '\'') { i++; return new List<object> { Symbol.Of("QUOTE"), Read(text, ref i) }; }
            if (c == '(')
            {
                i++;
                var items = new List<object>();
                while (true)
                {
                    SkipSpace(text, ref i);
                    if (i >= text.Length) throw new LispError("malformed list on input");
                    if (text[i] == ')') { i++; return items.Count == 0 ? null : items; }
                    if (text[i] == '.' && i + 1 < text.Length && char.IsWhiteSpace(text[i + 1]))
                    {
                        i++;
                        var cdr = Read(text, ref i);
                        SkipSpace(text, ref i);
                        if (i >= text.Length || text[i] != ')' || items.Count != 1) throw new LispError("bad dotted pair");
                        i++;
                        return new Pair(items[0], cdr);
                    }
                    items.Add(Read(text, ref i));
                }
            }
            if (c == '"')
            {
                var sb = new StringBuilder();
                i++;
                while (i < text.Length && text[i] != '"')
                {
                    if (text[i] == '\\' && i + 1 < text.Length)
                    {
                        i++;
                        // Only \n, \t, \\ and \" are translated, and any other escaped character
                        // stands for itself, whereas AutoLISP also reads \r, \e and octal \nnn
                        // codes.
                        sb.Append(text[i] == 'n' ? '\n' : text[i] == 't' ? '\t' : text[i] == '\\' ? '\\' : text[i] == '"' ? '"' : text[i]);
                    }
                    else sb.Append(text[i]);
                    i++;
                }
                i++;
                return sb.ToString();
            }
            int start = i;
            while (i < text.Length && !char.IsWhiteSpace(text[i]) && text[i] != '(' && text[i] != ')' && text[i] != ';') i++;
            var atom = text.Substring(start, i - start);
            if (int.TryParse(atom, NumberStyles.Integer, CultureInfo.InvariantCulture, out var n)) return n;
            if (double.TryParse(atom, NumberStyles.Float, CultureInfo.InvariantCulture, out var d)) return d;
            if (string.Equals(atom, "nil", StringComparison.OrdinalIgnoreCase)) return null;
            return Symbol.Of(atom);
        }
    }

    internal static class Printer
    {
        public static string Print(object value)
        {
            switch (value)
            {
                case null: return "nil";
                case string s: return "\"" + s.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\n", "\\n") + "\"";
                case int n: return n.ToString(CultureInfo.InvariantCulture);
                case double d: return Real(d);
                case Symbol s: return s.Name;
                case ObjectId id: return "<Entity name: " + id.Handle + ">";
                case Pair p: return "(" + Print(p.Car) + " . " + Print(p.Cdr) + ")";
                case List<object> list: return "(" + string.Join(" ", list.Select(Print)) + ")";
                default: return value.ToString();
            }
        }

        private static string Real(double d)
        {
            // Up to six decimal places are kept, so pi prints as 3.141593, whereas AutoLISP prints
            // reals to six significant digits, as 3.14159.
            var text = d.ToString("0.######", CultureInfo.InvariantCulture);
            return text.Contains('.') || text.Contains('E') || text.Contains("Infinity") || text.Contains("NaN") ? text : text + ".0";
        }
    }

    /// <summary>
    /// Turns LISP values into result buffers and back, as the host does for .NET functions.
    /// </summary>
    internal static class Buffers
    {
        public static ResultBuffer FromArguments(IList<object> args)
        {
            if (args.Count == 0) return null;
            var buffer = new ResultBuffer();
            foreach (var a in args) Add(buffer, a);
            return buffer;
        }

        public static void Add(ResultBuffer buffer, object value)
        {
            switch (value)
            {
                case null: buffer.Add(new TypedValue((int)LispDataType.Nil)); break;
                case string s: buffer.Add(new TypedValue((int)LispDataType.Text, s)); break;
                case int n when n >= short.MinValue && n <= short.MaxValue: buffer.Add(new TypedValue((int)LispDataType.Int16, (short)n)); break;
                case int n: buffer.Add(new TypedValue((int)LispDataType.Int32, n)); break;
                case double d: buffer.Add(new TypedValue((int)LispDataType.Double, d)); break;
                case ObjectId id: buffer.Add(new TypedValue((int)LispDataType.ObjectId, id)); break;
                case Symbol s when s == Symbol.T: buffer.Add(new TypedValue((int)LispDataType.T_atom)); break;
                case Symbol s: buffer.Add(new TypedValue((int)LispDataType.Text, s.Name)); break;
                case List<object> list when IsPoint(list): buffer.Add(new TypedValue((int)LispDataType.Point3d, ToPoint(list))); break;
                case List<object> list:
                    buffer.Add(new TypedValue((int)LispDataType.ListBegin));
                    foreach (var item in list) Add(buffer, item);
                    buffer.Add(new TypedValue((int)LispDataType.ListEnd));
                    break;
                case Pair p:
                    buffer.Add(new TypedValue((int)LispDataType.ListBegin));
                    Add(buffer, p.Car);
                    Add(buffer, p.Cdr);
                    buffer.Add(new TypedValue((int)LispDataType.DottedPair));
                    break;
                default: throw new LispError("bad argument type: " + Printer.Print(value));
            }
        }

        public static bool IsPoint(List<object> list) => (list.Count == 2 || list.Count == 3) && list.All(x => x is int || x is double);

        public static Point3d ToPoint(List<object> list) =>
            new Point3d(Convert.ToDouble(list[0]), Convert.ToDouble(list[1]), list.Count > 2 ? Convert.ToDouble(list[2]) : 0);

        public static List<object> FromPoint(Point3d p) => new List<object> { p.X, p.Y, p.Z };

        /// <summary>
        /// A function's result: one value stands alone, several make a list.
        /// </summary>
        public static object ToLisp(object result)
        {
            switch (result)
            {
                case null: return null;
                case ResultBuffer buffer:
                    var items = Parse(buffer.AsArray());
                    return items.Count == 1 ? items[0] : items.Count == 0 ? null : items;
                case bool b: return b ? Symbol.T : null;
                case short s: return (int)s;
                case int _: case double _: case string _: return result;
                case ObjectId id: return id;
                case Point3d p: return FromPoint(p);
                default: return result.ToString();
            }
        }

        public static List<object> Parse(TypedValue[] values)
        {
            int i = 0;
            var items = new List<object>();
            while (i < values.Length) items.Add(ParseOne(values, ref i));
            return items;
        }

        private static object ParseOne(TypedValue[] values, ref int i)
        {
            var v = values[i++];
            switch ((LispDataType)v.TypeCode)
            {
                case LispDataType.ListBegin:
                    var list = new List<object>();
                    while (i < values.Length)
                    {
                        var code = (LispDataType)values[i].TypeCode;
                        if (code == LispDataType.ListEnd) { i++; return list.Count == 0 ? null : list; }
                        if (code == LispDataType.DottedPair) { i++; return list.Count == 2 ? new Pair(list[0], list[1]) : (object)list; }
                        list.Add(ParseOne(values, ref i));
                    }
                    return list;
                case LispDataType.Nil: return null;
                case LispDataType.T_atom: return Symbol.T;
                case LispDataType.Int16: return Convert.ToInt32(v.Value);
                case LispDataType.Int32: return Convert.ToInt32(v.Value);
                case LispDataType.Double: case LispDataType.Angle: case LispDataType.Orientation: return Convert.ToDouble(v.Value);
                case LispDataType.Point3d: case LispDataType.Point2d: return FromPoint((Point3d)v.Value);
                case LispDataType.ObjectId: return (ObjectId)v.Value;
                case LispDataType.Void: case LispDataType.None: return null;
                default: return v.Value is Point3d p ? FromPoint(p) : v.Value;
            }
        }
    }
}
