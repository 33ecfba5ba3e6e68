// Stand-in for the nanoCAD host (not the real program): evaluates script forms. Special forms:
// quote, setq, progn, if, defun; built-ins: list, car, cdr, cadr, caddr, nth, cons, assoc, length,
// strcat, =, not, princ, command, entmakex, entget, entlast, getvar, setvar and the runner's own
// host:answer (queue a prompt answer) and host:block (define a block). Any other name calls a
// registered [LispFunction] or [CommandMethod], or a defun.
using System;
using System.Collections.Generic;
using System.Linq;
using HostMgd.ApplicationServices;
using Teigha.DatabaseServices;

namespace NanoCad.HostRunner
{
    internal sealed class Interpreter
    {
        private readonly Dictionary<Symbol, object> _variables = new Dictionary<Symbol, object>();
        private readonly Dictionary<Symbol, (List<object> Parameters, List<object> Body)> _functions = new Dictionary<Symbol, (List<object>, List<object>)>();
        private readonly PluginHost _host;

        public Interpreter(PluginHost host)
        {
            _host = host;
        }

        public object Eval(object form)
        {
            switch (form)
            {
                case Symbol s when s == Symbol.T: return Symbol.T;
                case Symbol s: return _variables.TryGetValue(s, out var v) ? v : null;
                case List<object> list: return Apply(list);
                default: return form;
            }
        }

        private object Apply(List<object> form)
        {
            if (!(form[0] is Symbol head)) throw new LispError("bad function: " + Printer.Print(form[0]));
            var rest = form.Skip(1).ToList();
            switch (head.Name)
            {
                case "QUOTE": return rest[0];
                case "SETQ":
                    object last = null;
                    for (int i = 0; i + 1 < rest.Count; i += 2) _variables[(Symbol)rest[i]] = last = Eval(rest[i + 1]);
                    return last;
                case "PROGN": return Sequence(rest);
                case "IF": return Eval(rest[0]) != null ? Eval(rest[1]) : rest.Count > 2 ? Eval(rest[2]) : null;
                case "DEFUN":
                    // Names after / are dropped and never bound, so a defun's locals are not local
                    // here, unlike AutoLISP, where they start as nil and get their earlier values
                    // back when the call ends.
                    var parameters = (rest[1] as List<object>)?.TakeWhile(p => !(p is Symbol s && s.Name == "/")).ToList() ?? new List<object>();
                    _functions[(Symbol)rest[0]] = (parameters, rest.Skip(2).ToList());
                    var name = (Symbol)rest[0];
                    Application.LispHandlers[name.Name] = buffer => ToBuffer(Call(name, Buffers.Parse(buffer?.AsArray() ?? Array.Empty<TypedValue>())));
                    return rest[0];
            }
            var args = rest.Select(Eval).ToList();
            return Call(head, args);
        }

        /// <summary>
        /// Evaluates every form in order and gives the last value.
        /// </summary>
        private object Sequence(List<object> forms)
        {
            object last = null;
            foreach (var form in forms) last = Eval(form);
            return last;
        }

        private static ResultBuffer ToBuffer(object value)
        {
            var buffer = new ResultBuffer();
            Buffers.Add(buffer, value);
            return buffer;
        }

        private object Call(Symbol head, List<object> args)
        {
            if (_functions.TryGetValue(head, out var f))
            {
                // Arguments go into the one shared variable table and stay set after the call
                // returns, unlike AutoLISP, which restores each parameter's earlier value on exit.
                for (int i = 0; i < f.Parameters.Count; i++) _variables[(Symbol)f.Parameters[i]] = i < args.Count ? args[i] : null;
                return Sequence(f.Body);
            }
            switch (head.Name)
            {
                case "LIST": return args.Count == 0 ? null : args;
                case "CAR": return Items(args[0]).FirstOrDefault() ?? (args[0] is Pair p ? p.Car : null);
                case "CDR": return args[0] is Pair pair ? pair.Cdr : Tail(Items(args[0]), 1);
                case "CADR": return Items(args[0]).Skip(1).FirstOrDefault();
                case "CADDR": return Items(args[0]).Skip(2).FirstOrDefault();
                case "NTH": return Items(args[1]).Skip(Convert.ToInt32(args[0])).FirstOrDefault();
                case "CONS": return args[1] == null || args[1] is List<object> ? (object)new[] { args[0] }.Concat(Items(args[1])).ToList() : new Pair(args[0], args[1]);
                case "ASSOC": return Items(args[1]).FirstOrDefault(item => Equal(Key(item), args[0]));
                case "LENGTH": return Items(args[0]).Count;
                case "STRCAT": return string.Concat(args.Cast<string>());
                // Only the first two arguments are compared, unlike AutoLISP's =, which compares
                // all of its arguments.
                case "=": return Equal(args[0], args[1]) ? Symbol.T : null;
                case "NOT": case "NULL": return args[0] == null ? Symbol.T : null;
                // WriteLine ends the output with a newline, which AutoLISP's princ does not add.
                case "PRINC": Console.WriteLine(args[0] is string s ? s : Printer.Print(args[0])); return args[0];
                // Only the first argument is used, as one command string, unlike AutoLISP's
                // command, which takes a series of command names and inputs.
                case "COMMAND": return _host.RunCommand((string)args[0]);
                case "ENTMAKEX": return Dxf.Make(_host.Document.Database, Items(args[0]));
                case "ENTGET": return Dxf.Get((ObjectId)args[0], args.Count > 1 ? Items(args[1]).Cast<string>().ToArray() : null);
                case "ENTLAST": return Dxf.Last(_host.Document.Database);
                case "GETVAR": return Application.GetSystemVariable((string)args[0]);
                case "SETVAR": Application.SetSystemVariable((string)args[0], args[1]); return args[1];
                case "HOST:ANSWER": _host.Document.Editor.Answers.Enqueue(Answer(args[0])); return Symbol.T;
                case "HOST:BLOCK": return Dxf.DefineBlock(_host.Document.Database, (string)args[0], Buffers.ToPoint((List<object>)args[1]), Items(args[2]), args.Count > 3 && args[3] != null);
            }
            return _host.CallFunction(head.Name, args);
        }

        /// <summary>
        /// A point list answers a point prompt, an entity an entity prompt, a list of entities a
        /// selection; nil cancels.
        /// </summary>
        private static object Answer(object value) => value switch
        {
            List<object> list when Buffers.IsPoint(list) => Buffers.ToPoint(list),
            List<object> list => list.Cast<ObjectId>().ToArray(),
            ObjectId id => id,
            _ => null
        };

        private static List<object> Items(object value) => value as List<object> ?? new List<object>();

        private static object Tail(List<object> items, int skip) => items.Count <= skip ? null : items.Skip(skip).ToList();

        private static object Key(object item) => item is Pair p ? p.Car : Items(item).FirstOrDefault();

        private static bool Equal(object a, object b) => a is int || a is double ? (b is int || b is double) && Convert.ToDouble(a) == Convert.ToDouble(b) : Equals(a, b);
    }
}
