// Stand-in for nanoCAD's managed API (HostMgd.*), not the real library: the host application,
// its documents and editor. Prompts and dialogs answer from queues that a caller fills
// (Editor.Answers, ColorDialog.Answers); an empty queue answers Cancel. Application.Invoke calls
// the LISP handlers registered in Application.LispHandlers.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Teigha.DatabaseServices;
using Teigha.Geometry;

namespace HostMgd.ApplicationServices
{
    public delegate void CommandEventHandler(object sender, CommandEventArgs e);

    public sealed class CommandEventArgs : EventArgs
    {
        public CommandEventArgs(string globalCommandName) { GlobalCommandName = globalCommandName; }
        public string GlobalCommandName { get; }
    }

    public sealed class DocumentLock : IDisposable
    {
        private readonly Document _document;
        /// <summary>
        /// Only a counter changes and no other caller is held off. In the host, the lock guards the
        /// document against changes from other contexts until it is disposed.
        /// </summary>
        internal DocumentLock(Document document) { _document = document; document.LockCount++; }
        public void Dispose() => _document.LockCount--;
    }

    public sealed class Document
    {
        public Document(Database database)
        {
            Database = database;
            Editor = new HostMgd.EditorInput.Editor(this);
        }

        public Database Database { get; }
        public HostMgd.EditorInput.Editor Editor { get; }
        public TransactionManager TransactionManager => Database.TransactionManager;
        public Teigha.GraphicsSystem.Manager GraphicsManager { get; } = new Teigha.GraphicsSystem.Manager();
        public string Name { get; set; } = "Drawing1.dwg";
        internal int LockCount;

        public DocumentLock LockDocument() => new DocumentLock(this);

        public event CommandEventHandler CommandEnded;
        public event CommandEventHandler CommandCancelled;
        public event CommandEventHandler CommandFailed;
        public event EventHandler LispEnded;
        public event EventHandler LispCancelled;

        /// <summary>
        /// The host raises these when a command or a LISP expression ends.
        /// </summary>
        public void RaiseCommandEnded(string name) => CommandEnded?.Invoke(this, new CommandEventArgs(name));
        public void RaiseCommandCancelled(string name) => CommandCancelled?.Invoke(this, new CommandEventArgs(name));
        public void RaiseCommandFailed(string name) => CommandFailed?.Invoke(this, new CommandEventArgs(name));
        public void RaiseLispEnded() => LispEnded?.Invoke(this, EventArgs.Empty);
        public void RaiseLispCancelled() => LispCancelled?.Invoke(this, EventArgs.Empty);
    }

    public sealed class DocumentCollection
    {
        public Document MdiActiveDocument { get; set; }
    }

    public static class Application
    {
        public static DocumentCollection DocumentManager { get; } = new DocumentCollection();

        public static HostMgd.Windows.Window MainWindow { get; } = new HostMgd.Windows.Window();

        /// <summary>
        /// LISP functions by name, as the host's LISP knows them.
        /// </summary>
        public static Dictionary<string, Func<ResultBuffer, ResultBuffer>> LispHandlers { get; } =
            new Dictionary<string, Func<ResultBuffer, ResultBuffer>>(StringComparer.OrdinalIgnoreCase);

        public static Dictionary<string, object> SystemVariables { get; } = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase)
        {
            { "GRIDMODE", (short)0 }, { "CANNOSCALEVALUE", 1.0 }, { "DIMSCALE", 1.0 }
        };

        public static event EventHandler Idle;

        public static void RaiseIdle() => Idle?.Invoke(null, EventArgs.Empty);

        public static object GetSystemVariable(string name) =>
            SystemVariables.TryGetValue(name, out var value) ? value : throw new Teigha.Runtime.Exception(Teigha.Runtime.ErrorStatus.InvalidInput, name);

        /// <summary>
        /// Any name and any value type are accepted and stored, whereas the host rejects unknown
        /// variables and wrongly typed values with an exception.
        /// </summary>
        public static void SetSystemVariable(string name, object value) => SystemVariables[name] = value;

        /// <summary>
        /// Calls a LISP function: the first value names it, the rest are its arguments.
        /// </summary>
        public static ResultBuffer Invoke(ResultBuffer arguments)
        {
            var values = arguments.AsArray();
            if (values.Length == 0 || !(values[0].Value is string name) || !LispHandlers.TryGetValue(name, out var handler))
                throw new Teigha.Runtime.Exception(Teigha.Runtime.ErrorStatus.InvalidInput, "no function definition");
            return handler(new ResultBuffer(values.Skip(1).ToArray()));
        }
    }
}

namespace HostMgd.Windows
{
    public sealed class Window
    {
        /// <summary>
        /// This is always zero here, not the main window's handle as the host gives.
        /// </summary>
        public IntPtr Handle => IntPtr.Zero;
    }

    /// <summary>
    /// The host's colour dialog: answers with the next queued colour, or Cancel.
    /// </summary>
    public sealed class ColorDialog
    {
        public static Queue<Teigha.Colors.Color> Answers { get; } = new Queue<Teigha.Colors.Color>();

        public Teigha.Colors.Color Color { get; set; }

        public System.Windows.Forms.DialogResult ShowDialog()
        {
            if (Answers.Count == 0) return System.Windows.Forms.DialogResult.Cancel;
            Color = Answers.Dequeue();
            return System.Windows.Forms.DialogResult.OK;
        }
    }
}

namespace HostMgd.EditorInput
{
    public enum PromptStatus { None = 5000, Modeless = 5027, Other = 5028, OK = 5100, Keyword = -5005, Cancel = -5002, Error = -5001 }

    public class PromptResult
    {
        internal PromptResult(PromptStatus status) { Status = status; }
        public PromptStatus Status { get; }
    }

    public sealed class PromptPointResult : PromptResult
    {
        internal PromptPointResult(PromptStatus status, Point3d value) : base(status) { Value = value; }
        public Point3d Value { get; }
    }

    public sealed class PromptEntityResult : PromptResult
    {
        internal PromptEntityResult(PromptStatus status, ObjectId id) : base(status) { ObjectId = id; }
        public ObjectId ObjectId { get; }
    }

    public sealed class PromptSelectionResult : PromptResult
    {
        internal PromptSelectionResult(PromptStatus status, SelectionSet value) : base(status) { Value = value; }
        public SelectionSet Value { get; }
    }

    public abstract class PromptOptions
    {
        protected PromptOptions(string message) { Message = message; }
        public string Message { get; set; }
    }

    public class PromptPointOptions : PromptOptions
    {
        public PromptPointOptions(string message) : base(message) { }
        public bool UseBasePoint { get; set; }
        public Point3d BasePoint { get; set; }
    }

    public sealed class PromptCornerOptions : PromptPointOptions
    {
        public PromptCornerOptions(string message, Point3d basePoint) : base(message) { BasePoint = basePoint; UseBasePoint = true; }
    }

    public sealed class PromptEntityOptions : PromptOptions
    {
        internal readonly List<(Type Type, bool ExactMatch)> Allowed = new List<(Type, bool)>();
        public PromptEntityOptions(string message) : base(message) { }
        public string RejectMessage { get; private set; }
        public void SetRejectMessage(string message) => RejectMessage = message;
        public void AddAllowedClass(Type type, bool exactMatch) => Allowed.Add((type, exactMatch));
    }

    public sealed class PromptSelectionOptions
    {
        public string MessageForAdding { get; set; }
        public bool RejectObjectsFromNonCurrentSpace { get; set; }
        public bool RejectObjectsOnLockedLayers { get; set; }
    }

    public sealed class SelectionSet
    {
        private readonly ObjectId[] _ids;
        internal SelectionSet(ObjectId[] ids) { _ids = ids; }
        public int Count => _ids.Length;
        public ObjectId[] GetObjectIds() => (ObjectId[])_ids.Clone();
    }

    /// <summary>
    /// Keeps entities whose DXF name (code 0) and layer (code 8) match the patterns: ',' separates
    /// alternatives, '*' and '?' are wildcards, '#' a digit, '@' a letter, '~' at the start negates,
    /// and a backquote takes the next character literally.
    /// </summary>
    public sealed class SelectionFilter
    {
        private readonly TypedValue[] _values;
        public SelectionFilter(TypedValue[] values) { _values = values; }

        internal bool Accepts(Entity entity)
        {
            // Only codes 0 and 8 are checked. Every other code, including the -4 grouping
            // operators, is ignored and so passes, while the host's filter applies them.
            foreach (var value in _values)
            {
                var text = value.Value as string;
                if (value.TypeCode == 0 && !Matches(entity.GetRXClass().DxfName, text)) return false;
                if (value.TypeCode == 8 && !Matches(entity.Layer, text)) return false;
            }
            return true;
        }

        internal static bool Matches(string name, string pattern)
        {
            foreach (var alternative in Split(pattern ?? string.Empty))
            {
                bool negate = alternative.StartsWith("~", StringComparison.Ordinal);
                var body = negate ? alternative.Substring(1) : alternative;
                var regex = "^";
                for (int i = 0; i < body.Length; i++)
                {
                    char c = body[i];
                    if (c == '`' && i + 1 < body.Length) regex += Regex.Escape(body[++i].ToString());
                    else if (c == '*') regex += ".*";
                    else if (c == '?') regex += ".";
                    else if (c == '#') regex += "[0-9]";
                    else if (c == '@') regex += "[A-Za-z]";
                    else regex += Regex.Escape(c.ToString());
                }
                if (Regex.IsMatch(name ?? string.Empty, regex + "$", RegexOptions.IgnoreCase) != negate) return true;
            }
            return false;
        }

        private static IEnumerable<string> Split(string pattern)
        {
            var current = string.Empty;
            for (int i = 0; i < pattern.Length; i++)
            {
                if (pattern[i] == '`' && i + 1 < pattern.Length) { current += pattern.Substring(i, 2); i++; }
                else if (pattern[i] == ',') { yield return current; current = string.Empty; }
                else current += pattern[i];
            }
            yield return current;
        }
    }

    public sealed class EditorUserInteraction : IDisposable
    {
        public void End() { }
        public void Dispose() { }
    }

    /// <summary>
    /// The command line. Each prompt takes the next queued answer: a Point3d for a point, an
    /// ObjectId for an entity, an ObjectId[] for a selection; anything else, or nothing, cancels.
    /// </summary>
    public sealed class Editor
    {
        private readonly ApplicationServices.Document _document;

        internal Editor(ApplicationServices.Document document) { _document = document; }

        public Queue<object> Answers { get; } = new Queue<object>();

        public List<string> Messages { get; } = new List<string>();

        public Matrix3d CurrentUserCoordinateSystem { get; set; } = Matrix3d.Identity;

        public bool IsQuiescent { get; set; } = true;

        public ViewTableRecord CurrentView { get; set; } = new ViewTableRecord();

        public ViewTableRecord GetCurrentView() => (ViewTableRecord)CurrentView.Clone();

        /// <summary>
        /// Messages are only stored in Messages, not shown on a command line as the host does.
        /// </summary>
        public void WriteMessage(string message) => Messages.Add(message);

        public void WriteMessage(string format, params object[] args) => Messages.Add(string.Format(format, args));

        /// <summary>
        /// Regen and UpdateScreen do nothing here, whereas the host regenerates and repaints the
        /// drawing view.
        /// </summary>
        public void Regen() { }

        public void UpdateScreen() { }

        /// <summary>
        /// The window handle is ignored and nothing is hidden. In the host, this hides the given
        /// modal window until the returned interaction is ended or disposed.
        /// </summary>
        public EditorUserInteraction StartUserInteraction(IntPtr window) => new EditorUserInteraction();

        public PromptPointResult GetPoint(string message) => GetPoint(new PromptPointOptions(message));

        public PromptPointResult GetPoint(PromptPointOptions options)
        {
            Messages.Add(options.Message);
            return Next() is Point3d point ? new PromptPointResult(PromptStatus.OK, point) : new PromptPointResult(PromptStatus.Cancel, default);
        }

        public PromptEntityResult GetEntity(PromptEntityOptions options)
        {
            Messages.Add(options.Message);
            while (Next() is ObjectId id)
            {
                var entity = id.IsValid ? id.GetObject(OpenMode.ForRead) as Entity : null;
                if (entity != null && (options.Allowed.Count == 0 || options.Allowed.Any(a => a.ExactMatch ? entity.GetType() == a.Type : a.Type.IsInstanceOfType(entity))))
                    return new PromptEntityResult(PromptStatus.OK, id);
                Messages.Add(options.RejectMessage);
            }
            return new PromptEntityResult(PromptStatus.Cancel, ObjectId.Null);
        }

        public PromptSelectionResult GetSelection(PromptSelectionOptions options) => GetSelection(options, null);

        public PromptSelectionResult GetSelection(PromptSelectionOptions options, SelectionFilter filter)
        {
            Messages.Add(options.MessageForAdding);
            if (!(Next() is ObjectId[] picked)) return new PromptSelectionResult(PromptStatus.Cancel, null);
            var kept = picked.Where(id => id.IsValid && !id.IsErased && id.GetObject(OpenMode.ForRead) is Entity entity &&
                (filter == null || filter.Accepts(entity)) &&
                (!options.RejectObjectsFromNonCurrentSpace || entity.OwnerId == _document.Database.CurrentSpaceId) &&
                (!options.RejectObjectsOnLockedLayers || !((LayerTableRecord)entity.LayerId.GetObject(OpenMode.ForRead)).IsLocked)).ToArray();
            return kept.Length == 0 ? new PromptSelectionResult(PromptStatus.Error, null) : new PromptSelectionResult(PromptStatus.OK, new SelectionSet(kept));
        }

        private object Next() => Answers.Count == 0 ? null : Answers.Dequeue();
    }
}
