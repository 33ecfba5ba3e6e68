/*
 * Clears the annotative flag on one text, multiline text or multileader entity and applies the
 * drawing-background label fill. It returns OK or a status string such as NoDocument,
 * InvalidArguments or CAD: followed by the error status.
 */
using System;
using NORSAVAN.Common.Media;
using Teigha.DatabaseServices;
using Teigha.Runtime;
using Application = HostMgd.ApplicationServices.Application;

namespace NORSAVAN.Library.Nano25;

public sealed class NanoLispPlatformFunctions
{
    [LispFunction("NORSAVAN_NC25_SetNonAnnotative")]
    public string SetNonAnnotative(ResultBuffer? arguments)
    {
        var document = Application.DocumentManager.MdiActiveDocument; if (document is null) return "NoDocument";
        var values = arguments?.AsArray(); if (values is null || values.Length != 1 || values[0].Value is not ObjectId) return "InvalidArguments";
        try
        {
            using var transaction = document.Database.TransactionManager.StartTransaction();
            // The as cast gives null for an object that is not an entity, and null then fails the
            // pattern test below, which returns ExpectedTextOrMLeader.
            var entity = transaction.GetObject((ObjectId)values[0].Value, OpenMode.ForWrite) as Entity;
            if (entity is not (MText or MLeader or DBText)) return "ExpectedTextOrMLeader";
            entity.Annotative = AnnotativeStates.False;
            // ApplyTo alters only MText and multileaders with MText content, so a DBText gets only
            // the annotative change.
            NanoLabelBackground.ApplyTo(entity);
            transaction.Commit();
            return "OK";
        }
        catch (Teigha.Runtime.Exception error) { return "CAD:" + error.ErrorStatus; }
        catch (ArgumentException error) { return error.Message; }
    }
}
