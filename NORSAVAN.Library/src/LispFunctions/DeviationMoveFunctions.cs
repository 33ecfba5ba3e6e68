/*
 * Exposes AutoLISP functions that link deviation blocks and point callouts for moving, and that
 * run an interactive move as one session per document. MoveBegin creates a session for the picked
 * entity and hooks the document's command end, cancel and failure events. MovePreview updates the
 * session with a new position and redraws. MoveEnd, or any of those events, closes the session,
 * and only MoveEnd can ask for a commit. Failures are reported through Error: a CAD exception
 * becomes "CAD:" plus its status, and any other exception becomes its message, including the codes
 * thrown by the argument helpers.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using NORSAVAN.Library.CadUtils;
using HostMgd.ApplicationServices;
using Teigha.DatabaseServices;
using Teigha.Geometry;
using Teigha.Runtime;

using Exception = Teigha.Runtime.Exception;

namespace NORSAVAN.Library.LispFunctions;

/// <summary>
/// Предоставляет строгие серверные функции для линейных перемещений.
/// </summary>
public class DeviationMoveFunctions
{
    /// <summary>
    /// Holds at most one open move session per document; entries are added and removed together
    /// with that document's command event handlers.
    /// </summary>
    private static readonly Dictionary<Document, MoveSession> Sessions = new();

    [LispFunction("NORSAVAN_RegisterPointCallout")]
    public string RegisterPointCallout(ResultBuffer arguments)
    {
        try
        {
            Database database = ActiveDocument().Database;
            // Expects exactly two arguments, the callout entity and an origin point.
            TypedValue[] values = Arguments(arguments, 2);
            Point3d origin;

            if (values[1].Value is Point3d)
            {
                origin = (Point3d)values[1].Value;
            }
            else
            {
                throw new ArgumentException("InvalidMoveAnchor");
            }

            using (Transaction transaction = database.TransactionManager.StartTransaction())
            {
                // A non-leader entity gives null through as and is rejected; leaving the using
                // block without Commit discards the transaction.
                MLeader leader = transaction.GetObject(Entity(values[0], false), OpenMode.ForWrite) as MLeader;

                if (leader == null)
                {
                    throw new ArgumentException("InvalidMoveEntity");
                }

                LabelPlacementService.PointCalloutMove.StoreOrigin(leader, origin, transaction);
                transaction.Commit();
            }

            return "OK";
        }
        catch (System.Exception exception)
        {
            return Error(exception);
        }
    }

    [LispFunction("NORSAVAN_MoveRead")]
    public ResultBuffer Read(ResultBuffer arguments)
    {
        try
        {
            Document document = ActiveDocument();
            TypedValue[] values = Arguments(arguments, 1);
            ObjectId selected = Entity(values[0], false);

            using (Transaction transaction = document.Database.TransactionManager.StartTransaction())
            {
                if (transaction.GetObject(selected, OpenMode.ForRead) is MLeader callout)
                {
                    // A callout with a stored origin answers in the same shape as a linked block,
                    // with nil for the other block and the leader and its text location as the
                    // anchor; without an origin it answers "Unlinked".
                    return !LabelPlacementService.PointCalloutMove.HasOrigin(callout)
                        ? List(new TypedValue((short)LispDataType.Text, "Unlinked"))
                        : List(new TypedValue((short)LispDataType.Text, "OK"), EntityValue(ObjectId.Null), EntityValue(ObjectId.Null), new TypedValue((short)LispDataType.Point3d, callout.TextLocation));
                }

                DeviationAssembly links = DeviationMoveService.ReadLinks(selected, document.Database, transaction);

                if (links == null)
                {
                    return List(new TypedValue((short)LispDataType.Text, "Unlinked"));
                }

                // The other block is the first linked block that differs from the selection; if
                // there is none, FirstOrDefault gives ObjectId.Null, which EntityValue turns into
                // nil.
                return List(
                    new TypedValue((short)LispDataType.Text, "OK"),
                    EntityValue(links.Blocks.FirstOrDefault(id => id != selected)),
                    EntityValue(links.Leader),
                    new TypedValue((short)LispDataType.Point3d, links.Anchor));
            }
        }
        catch (System.Exception exception)
        {
            // Errors are wrapped in a one-item list, so the caller always receives a list.
            return List(new TypedValue((short)LispDataType.Text, Error(exception)));
        }
    }

    [LispFunction("NORSAVAN_MoveBegin")]
    public string Begin(ResultBuffer arguments)
    {
        try
        {
            Document document = ActiveDocument();

            // A second Begin while a session is open is refused rather than replacing it.
            if (Sessions.ContainsKey(document))
            {
                return "MoveAlreadyActive";
            }

            ObjectId selected = Entity(Arguments(arguments, 1)[0], false);
            // Multileaders are moved as point callouts, and every other entity is treated as a
            // deviation block.
            MoveSession session = selected.ObjectClass.DxfName == "MULTILEADER" ? new LabelPlacementService.PointCalloutMove(document.Database, selected) : new DeviationMoveSession(document.Database, selected);
            Sessions.Add(document, session);
            // Ending, cancelling or failing any command in this document closes the session
            // without committing.
            document.CommandCancelled += CommandFinished;
            document.CommandFailed += CommandFinished;
            document.CommandEnded += CommandFinished;
            return "OK";
        }
        catch (System.Exception exception)
        {
            return Error(exception);
        }
    }

    [LispFunction("NORSAVAN_MovePreview")]
    public string Preview(ResultBuffer arguments)
    {
        Document document = Application.DocumentManager.MdiActiveDocument;

        try
        {
            if (document == null || !Sessions.TryGetValue(document, out MoveSession session))
            {
                return "NoMoveSession";
            }

            // Expects the new point, two names and a 0/1 flag that picks which arrow moves.
            TypedValue[] values = Arguments(arguments, 4);
            Point3d point;

            if (values[0].Value is Point3d)
            {
                point = (Point3d)values[0].Value;
            }
            else
            {
                throw new ArgumentException("InvalidMoveArguments");
            }

            string firstName;

            if (values[1].Value is string)
            {
                firstName = (string)values[1].Value;
            }
            else
            {
                throw new ArgumentException("InvalidMoveArguments");
            }

            string secondName;

            if (values[2].Value is string)
            {
                secondName = (string)values[2].Value;
            }
            else
            {
                throw new ArgumentException("InvalidMoveArguments");
            }

            short movableArrow;

            if (values[3].Value is short)
            {
                movableArrow = (short)values[3].Value;
            }
            else
            {
                throw new ArgumentException("InvalidMoveArguments");
            }

            if (movableArrow < 0 || movableArrow > 1)
            {
                throw new ArgumentException("InvalidMoveArguments");
            }

            session.Preview(point, firstName, secondName, movableArrow == 1);
            // Flushing graphics and updating the screen make the preview visible while the LISP
            // expression is still running.
            document.TransactionManager.QueueForGraphicsFlush();
            document.Editor.UpdateScreen();
            return "OK";
        }
        catch (System.Exception exception)
        {
            // Any failure, including bad arguments, closes the session without committing, so a
            // later MoveEnd finds nothing to close.
            Close(document, false);
            return Error(exception);
        }
    }

    [LispFunction("NORSAVAN_MoveEnd")]
    public string End(ResultBuffer arguments)
    {
        Document document = Application.DocumentManager.MdiActiveDocument;

        try
        {
            short commit;

            if (Arguments(arguments, 1)[0].Value is short)
            {
                commit = (short)Arguments(arguments, 1)[0].Value;
            }
            else
            {
                throw new ArgumentException("InvalidMoveArguments");
            }

            if (commit < 0 || commit > 1)
            {
                throw new ArgumentException("InvalidMoveArguments");
            }

            // 1 commits the session's changes, and 0 discards them.
            Close(document, commit == 1);
            return "OK";
        }
        catch (System.Exception exception)
        {
            // If Close had already removed the session before Commit threw, this second call finds
            // no entry and returns at once.
            Close(document, false);
            return Error(exception);
        }
    }

    [LispFunction("NORSAVAN_LinkDeviationBlocks")]
    public string Link(ResultBuffer arguments)
    {
        try
        {
            Document document = ActiveDocument();
            TypedValue[] values = Arguments(arguments, 3);
            Point3d anchor;

            if (values[2].Value is Point3d)
            {
                anchor = (Point3d)values[2].Value;
            }
            else
            {
                throw new ArgumentException("InvalidMoveAnchor");
            }

            using (Transaction transaction = document.Database.TransactionManager.StartTransaction())
            {
                ObjectId metric = Entity(values[0], false);
                // The angular block is optional and may be passed as nil.
                ObjectId angular = Entity(values[1], true);
                // Creating the links and writing them share one transaction, so nothing is stored
                // unless both succeed.
                DeviationMoveService.WriteLinks(DeviationMoveService.Create(metric, angular, anchor, document.Database, transaction), transaction);
                transaction.Commit();
            }

            return "OK";
        }
        catch (System.Exception exception)
        {
            return Error(exception);
        }
    }

    private static void CommandFinished(object sender, CommandEventArgs arguments)
    {
        Close(sender as Document, false);
    }

    private static void Close(Document document, bool commit)
    {
        if (document == null || !Sessions.TryGetValue(document, out MoveSession session))
        {
            return;
        }

        // The entry and the event handlers are removed before committing, so a failing Commit
        // cannot leave the session registered.
        Sessions.Remove(document);
        document.CommandCancelled -= CommandFinished;
        document.CommandFailed -= CommandFinished;
        document.CommandEnded -= CommandFinished;

        try
        {
            if (commit)
            {
                session.Commit();
            }
        }
        finally
        {
            // The session is disposed and the drawing regenerated whether or not the commit
            // succeeded.
            session.Dispose();
            document.Editor.Regen();
        }
    }

    private static Document ActiveDocument()
    {
        return Application.DocumentManager.MdiActiveDocument ?? throw new InvalidOperationException("NoDocument");
    }

    private static TypedValue[] Arguments(ResultBuffer arguments, int count)
    {
        TypedValue[] values = arguments?.AsArray();

        // The count must match exactly, and a null buffer counts as invalid.
        if (values == null || values.Length != count)
        {
            throw new ArgumentException("InvalidMoveArguments");
        }

        return values;
    }

    /// <summary>
    /// Returns a non-null entity id; when optional is set, a LISP nil gives ObjectId.Null, and
    /// anything else throws InvalidMoveEntity.
    /// </summary>
    private static ObjectId Entity(TypedValue value, bool optional)
    {
        if (value.Value is ObjectId id && !id.IsNull)
        {
            return id;
        }

        if (optional && value.TypeCode == (short)LispDataType.Nil)
        {
            return ObjectId.Null;
        }

        throw new ArgumentException("InvalidMoveEntity");
    }

    private static TypedValue EntityValue(ObjectId id)
    {
        return id.IsNull ? new TypedValue((short)LispDataType.Nil) : new TypedValue((short)LispDataType.ObjectId, id);
    }

    private static ResultBuffer List(params TypedValue[] values)
    {
        // Wraps the values in ListBegin and ListEnd so that LISP receives them as one list.
        return new ResultBuffer(new[] { new TypedValue((short)LispDataType.ListBegin) }.Concat(values).Concat(new[] { new TypedValue((short)LispDataType.ListEnd) }).ToArray());
    }

    private static string Error(System.Exception exception)
    {
        // Only the Teigha runtime exception gets the CAD: prefix; the NoDocument
        // InvalidOperationException and the argument codes pass through as their messages.
        return exception is Exception cadException ? "CAD:" + cadException.ErrorStatus : exception.Message;
    }
}
