using NanoCad.HostRunner;
using Xunit;

// The CAD host keeps one active document for the process: tests that drive it run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace NORSAVAN.Tests
{
    /// <summary>
    /// Loads the plug-in into the host runner on a new drawing and evaluates LISP there.
    /// </summary>
    internal sealed class Cad
    {
        private readonly Interpreter _lisp;

        public Cad()
        {
            var host = new PluginHost();
            host.Load(typeof(NORSAVAN.Library.CadUtils.DataProvider).Assembly.Location);
            Host = host;
            _lisp = new Interpreter(host);
        }

        public PluginHost Host { get; }

        /// <summary>
        /// Evaluates the forms and gives the last one's value in LISP notation.
        /// </summary>
        public string Run(string script) => Printer.Print(Eval(script));

        public object Eval(string script)
        {
            object last = null;
            foreach (var form in Reader.ReadAll(script)) last = _lisp.Eval(form);
            return last;
        }
    }
}
