/*
 * Lets LISP move deviation blocks or a multileader callout interactively: Begin opens one move
 * session per document, Preview passes a new anchor and texts to it, and End either commits or
 * discards the session. Sessions live in a static map keyed by document and are closed uncommitted
 * when that document's current command ends, fails or is cancelled. Other calls build and write a
 * link assembly, store a callout origin, and read links back as a LISP list. Failures come back as
 * strings: "CAD:" plus the error status for AutoCAD exceptions, otherwise the exception message.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

using NORSAVAN.Library.CadUtils;
using NORSAVAN.Library.CadUtils.LabelPlacementService;

namespace NORSAVAN.Library.LispFunctions
{
    public class DeviationMoveFunctions
    {
        /// <summary>
        /// Holds at most one session per document; Close removes an entry before any commit is
        /// attempted.
        /// </summary>
        private static readonly Dictionary<Document, MoveSession> Sessions = new Dictionary<Document, MoveSession>();

        [LispFunction("NORSAVAN_RegisterPointCallout")]
        public string RegisterPointCallout(ResultBuffer arguments)
        {
            try
            {
                var database = ActiveDocument().Database;
                // Exactly an entity id and an anchor point are expected; an entity that is not a
                // multileader is rejected after it is opened for write.
                var values = Arguments(arguments, 2);
                if (!(values[1].Value is Point3d anchor)) throw new ArgumentException("InvalidMoveAnchor");
                using (var ts = database.TransactionManager.StartTransaction())
                {
                    var leader = ts.GetObject(Entity(values[0], false), OpenMode.ForWrite) as MLeader;
                    if (leader == null) throw new ArgumentException("InvalidMoveEntity");
                    PointCalloutMove.StoreOrigin(leader, anchor, ts);
                    ts.Commit();
                }
                return "OK";
            }
            catch (System.Exception ex) { return Error(ex); }
        }

        [LispFunction("NORSAVAN_MoveRead")]
        public ResultBuffer Read(ResultBuffer arguments)
        {
            try
            {
                var document = ActiveDocument();
                var values = Arguments(arguments, 1);
                var selected = Entity(values[0], false);
                using (var ts = document.Database.TransactionManager.StartTransaction())
                {
                    var leader = ts.GetObject(selected, OpenMode.ForRead) as MLeader;
                    // A multileader answers directly once an origin has been stored: it returns
                    // nil for both linked ids and its current text location in place of an anchor.
                    if (leader != null)
                    {
                        if (!PointCalloutMove.HasOrigin(leader))
                            return List(new TypedValue((int)LispDataType.Text, "Unlinked"));
                        return List(
                            new TypedValue((int)LispDataType.Text, "OK"), EntityValue(ObjectId.Null),
                            EntityValue(ObjectId.Null), new TypedValue((int)LispDataType.Point3d, leader.TextLocation));
                    }
                    // For other entities the stored links decide the answer; this transaction only
                    // reads and is disposed without a commit.
                    var assembly = DeviationMoveService.ReadLinks(selected, document.Database, ts);
                    if (assembly == null) return List(new TypedValue((int)LispDataType.Text, "Unlinked"));
                    return List(
                        new TypedValue((int)LispDataType.Text, "OK"),
                        EntityValue(assembly.Blocks.FirstOrDefault(id => id != selected)),
                        EntityValue(assembly.Leader),
                        new TypedValue((int)LispDataType.Point3d, assembly.Anchor));
                }
            }
            catch (System.Exception ex) { return List(new TypedValue((int)LispDataType.Text, Error(ex))); }
        }

        [LispFunction("NORSAVAN_MoveBegin")]
        public string Begin(ResultBuffer arguments)
        {
            try
            {
                var document = ActiveDocument();
                // A second Begin on the same document is refused rather than replacing the open
                // session.
                if (Sessions.ContainsKey(document)) return "MoveAlreadyActive";
                var selected = Entity(Arguments(arguments, 1)[0], false);
                // The DXF class name picks the session type without opening the object:
                // multileaders become point-callout moves and any other entity a deviation move.
                MoveSession session = selected.ObjectClass.DxfName == "MULTILEADER"
                    ? (MoveSession)new PointCalloutMove(document.Database, selected)
                    : new DeviationMoveSession(document.Database, selected);
                Sessions.Add(document, session);
                // These handlers discard the session uncommitted however the enclosing command
                // finishes.
                document.CommandCancelled += CommandFinished;
                document.CommandFailed += CommandFinished;
                document.CommandEnded += CommandFinished;
                return "OK";
            }
            catch (System.Exception ex) { return Error(ex); }
        }

        [LispFunction("NORSAVAN_MovePreview")]
        public string Preview(ResultBuffer arguments)
        {
            var document = Application.DocumentManager.MdiActiveDocument;
            MoveSession session;
            // Any failure during a preview closes the session without committing.
            try
            {
                if (document == null || !Sessions.TryGetValue(document, out session)) return "NoMoveSession";
                var values = Arguments(arguments, 4);
                // Arguments are an anchor point, two texts and a 0/1 flag passed as a 16-bit
                // integer.
                if (!(values[0].Value is Point3d anchor) || !(values[1].Value is string outside) ||
                    !(values[2].Value is string qualitative) || !(values[3].Value is short linear) ||
                    (linear != 0 && linear != 1))
                    throw new ArgumentException("InvalidMoveArguments");
                session.Preview(anchor, outside, qualitative, linear == 1);
                // Flushing queued graphics and updating the screen draws the preview before the
                // LISP call returns.
                document.TransactionManager.QueueForGraphicsFlush();
                document.Editor.UpdateScreen();
                return "OK";
            }
            catch (System.Exception ex) { Close(document, false); return Error(ex); }
        }

        [LispFunction("NORSAVAN_MoveEnd")]
        public string End(ResultBuffer arguments)
        {
            var document = Application.DocumentManager.MdiActiveDocument;
            try
            {
                var values = Arguments(arguments, 1);
                // 1 commits the session's changes and 0 discards them; invalid input also discards
                // them through the catch.
                if (!(values[0].Value is short result) || (result != 0 && result != 1))
                    throw new ArgumentException("InvalidMoveArguments");
                Close(document, result == 1);
                return "OK";
            }
            catch (System.Exception ex) { Close(document, false); return Error(ex); }
        }

        [LispFunction("NORSAVAN_LinkDeviationBlocks")]
        public string Link(ResultBuffer arguments)
        {
            try
            {
                var document = ActiveDocument();
                var values = Arguments(arguments, 3);
                if (!(values[2].Value is Point3d anchor)) throw new ArgumentException("InvalidMoveAnchor");
                using (var ts = document.Database.TransactionManager.StartTransaction())
                {
                    var assembly = DeviationMoveService.Create(
                        Entity(values[0], false), Entity(values[1], true), anchor, document.Database, ts);
                    DeviationMoveService.WriteLinks(assembly, ts);
                    ts.Commit();
                }
                return "OK";
            }
            catch (System.Exception ex) { return Error(ex); }
        }

        private static void CommandFinished(object sender, CommandEventArgs arguments)
        {
            Close(sender as Document, false);
        }

        /// <summary>
        /// Removes the session and unsubscribes first, so a throwing Commit cannot leave a stale
        /// session or handlers behind; Dispose and a regeneration run whether or not Commit
        /// succeeds. A null document or a document with no session does nothing.
        /// </summary>
        private static void Close(Document document, bool commit)
        {
            MoveSession session;
            if (document == null || !Sessions.TryGetValue(document, out session)) return;
            Sessions.Remove(document);
            document.CommandCancelled -= CommandFinished;
            document.CommandFailed -= CommandFinished;
            document.CommandEnded -= CommandFinished;
            try { if (commit) session.Commit(); }
            finally { session.Dispose(); document.Editor.Regen(); }
        }

        private static Document ActiveDocument()
        {
            // The exception message NoDocument reaches LISP as the result string through Error.
            return Application.DocumentManager.MdiActiveDocument
                ?? throw new InvalidOperationException("NoDocument");
        }

        private static TypedValue[] Arguments(ResultBuffer arguments, int count)
        {
            var values = arguments?.AsArray();
            // Every caller demands an exact argument count, not a minimum.
            if (values == null || values.Length != count) throw new ArgumentException("InvalidMoveArguments");
            return values;
        }

        private static ObjectId Entity(TypedValue value, bool optional)
        {
            // Only a non-null ObjectId is accepted; when optional, an explicit nil is also allowed
            // and returned as ObjectId.Null.
            if (value.Value is ObjectId id && !id.IsNull) return id;
            if (optional && value.TypeCode == (int)LispDataType.Nil) return ObjectId.Null;
            throw new ArgumentException("InvalidMoveEntity");
        }

        private static TypedValue EntityValue(ObjectId id)
        {
            return id.IsNull ? new TypedValue((int)LispDataType.Nil) : new TypedValue((int)LispDataType.ObjectId, id);
        }

        private static ResultBuffer List(params TypedValue[] values)
        {
            // Wraps the values in list begin and end markers so LISP receives one list.
            return new ResultBuffer(new[] { new TypedValue((int)LispDataType.ListBegin) }
                .Concat(values).Concat(new[] { new TypedValue((int)LispDataType.ListEnd) }).ToArray());
        }

        private static string Error(System.Exception exception)
        {
            var caException = exception as Autodesk.AutoCAD.Runtime.Exception;
            return caException == null ? exception.Message : "CAD:" + caException.ErrorStatus;
        }
    }
}
