/*
 * Exposes two LISP functions over the dimension styles of the active drawing. Read returns a list
 * of key/value pairs describing a named style, including a text height derived from the style and
 * its text style. When an entity id is also given, Read adds the current and applied style names
 * and the overrides on that dimension. Apply assigns a named style to a dimension, copies the
 * style's data onto it and commits the change. Read reports failures as a Status/ErrorCode list
 * built by Error, while Apply returns a bare status string. CAD exceptions and argument exceptions
 * become codes instead of reaching LISP.
 */
using Teigha.DatabaseServices;
using Teigha.Runtime;
using Application = HostMgd.ApplicationServices.Application;

namespace NORSAVAN.Library.Nano25;

/// <summary>
/// Native nanoDialog access to dimension styles and their effective DIMSCALE.
/// </summary>
public sealed class NanoDimensionStyleFunctions
{
    [LispFunction("NORSAVAN_NC25_DIMSTYLE")]
    public ResultBuffer? Read(ResultBuffer? arguments)
    {
        var document = Application.DocumentManager.MdiActiveDocument;
        if (document is null) return Error("NoDocument");

        // Read accepts a non-blank style name, optionally followed by an entity id. Any other
        // shape, including no arguments at all, yields InvalidArguments.
        var values = arguments?.AsArray();
        if (values is null
            || values.Length is not (1 or 2)
            || values[0].Value is not string
            || string.IsNullOrWhiteSpace((string)values[0].Value)
            || (values.Length == 2 && values[1].Value is not ObjectId))
            return Error("InvalidArguments");
        var name = (string)values[0].Value;

        try
        {
            using var transaction = document.Database.TransactionManager.StartTransaction();
            var table = (DimStyleTable)transaction.GetObject(document.Database.DimStyleTableId, OpenMode.ForRead);
            // Checking Has first turns a missing style into an error code instead of an exception
            // from the table indexer.
            if (!table.Has(name)) return Error("MissingDimensionStyle");

            var style = (DimStyleTableRecord)transaction.GetObject(table[name], OpenMode.ForRead);
            double fixedHeight = 0.0;
            // When the style has no text style, the fixed height stays 0.0 and is passed to
            // EffectiveHeight unchanged.
            if (!style.Dimtxsty.IsNull)
            {
                fixedHeight = ((TextStyleTableRecord)transaction
                    .GetObject(style.Dimtxsty, OpenMode.ForRead)).TextSize;
            }

            var reply = new System.Collections.Generic.List<TypedValue>{
                new((int)LispDataType.ListBegin)
            };
            NanoProfileBuffer.Pair(reply, "Status", "OK");
            NanoProfileBuffer.Pair(reply, "Style", name);
            NanoProfileBuffer.Pair(reply, "Factor", style.Dimlfac);
            NanoProfileBuffer.Pair(reply, "Precision", style.Dimdec);
            NanoProfileBuffer.Pair(reply, "RawTextHeight", style.Dimtxt);
            NanoProfileBuffer.Pair(reply, "FixedTextHeight", fixedHeight);
            NanoProfileBuffer.Pair(reply, "TextHeight",
                DimensionStyleMetrics.EffectiveHeight(style.Dimtxt, fixedHeight));
            NanoProfileBuffer.Pair(reply, "Gap", style.Dimgap);
            NanoProfileBuffer.Pair(reply, "OverallScale", style.Dimscale);
            NanoProfileBuffer.Pair(reply, "ArrowSize", style.Dimasz);
            NanoProfileBuffer.Pair(reply, "Annotative", style.Annotative == AnnotativeStates.True ? 1 : 0);

            // The entity section is read inside the same transaction. An invalid entity returns an
            // error list, and the style pairs already gathered are discarded.
            if (values.Length == 2)
            {
                var entityId = (ObjectId)values[1].Value;
                // An id from another drawing is rejected because the transaction belongs to the
                // active document's database.
                if (entityId.IsNull || entityId.Database != document.Database)
                    return Error("InvalidDimensionEntity");
                var dimension = transaction.GetObject(entityId, OpenMode.ForRead) as Dimension;
                if (dimension is null) return Error("ExpectedDimension");
                // CurrentStyle is the drawing's current dimension style, which can differ from the
                // AppliedStyle held by the entity.
                var current = (DimStyleTableRecord)transaction.GetObject(document.Database.Dimstyle, OpenMode.ForRead);
                var applied = (DimStyleTableRecord)transaction.GetObject(dimension.DimensionStyle, OpenMode.ForRead);
                NanoProfileBuffer.Pair(reply, "CurrentStyle", current.Name);
                NanoProfileBuffer.Pair(reply, "AppliedStyle", applied.Name);
                NanoProfileBuffer.Pair(reply, "ObjectScale", dimension.Dimscale);
                NanoProfileBuffer.Pair(reply, "ObjectTextHeight", dimension.Dimtxt);
                NanoProfileBuffer.Pair(reply, "ObjectArrowSize", dimension.Dimasz);
                NanoProfileBuffer.Pair(reply, "ObjectFactor", dimension.Dimlfac);
            }
            reply.Add(new TypedValue((int)LispDataType.ListEnd));

            return new ResultBuffer(reply.ToArray());
        }
        catch (Teigha.Runtime.Exception error) { return Error("CAD:" + error.ErrorStatus); }
        catch (System.ArgumentException error) { return Error(error.Message); }
    }

    [LispFunction("NORSAVAN_NC25_APPLYDIMSTYLE")]
    public string Apply(ResultBuffer? arguments)
    {
        var document = Application.DocumentManager.MdiActiveDocument;
        if (document is null) return "NoDocument";
        var values = arguments?.AsArray();
        // Apply expects exactly an entity id followed by a non-blank style name, which is the
        // reverse of the argument order used by Read.
        if (values is null || values.Length != 2
            || values[0].Value is not ObjectId entityId
            || values[1].Value is not string styleName || string.IsNullOrWhiteSpace(styleName))
            return "InvalidArguments";

        try
        {
            if (entityId.IsNull || entityId.Database != document.Database)
                return "InvalidDimensionEntity";
            using var transaction = document.Database.TransactionManager.StartTransaction();
            var table = (DimStyleTable)transaction.GetObject(document.Database.DimStyleTableId, OpenMode.ForRead);
            if (!table.Has(styleName)) return "MissingDimensionStyle";
            var style = (DimStyleTableRecord)transaction.GetObject(table[styleName], OpenMode.ForRead);
            var dimension = transaction.GetObject(entityId, OpenMode.ForRead) as Dimension;
            if (dimension is null) return "ExpectedDimension";
            // The dimension is opened for read so that its type can be checked first. It is
            // upgraded to write only after it passes that check.
            if (!dimension.IsWriteEnabled) dimension.UpgradeOpen();
            dimension.DimensionStyle = table[styleName];
            // Assigning DimensionStyle changes the style reference, and SetDimstyleData also
            // copies that style's variable values onto the entity.
            dimension.SetDimstyleData(style);
            // If the transaction is disposed without Commit, it is aborted and the style change is
            // lost.
            transaction.Commit();
            return "OK";
        }
        catch (Teigha.Runtime.Exception error) { return "CAD:" + error.ErrorStatus; }
        catch (System.ArgumentException error) { return error.Message; }
    }

    /// <summary>
    /// Builds (("Status" "Error") ("ErrorCode" code)) so that LISP callers can test Status the same
    /// way they do for a success reply.
    /// </summary>
    static ResultBuffer Error(string code)
    {
        var values = new System.Collections.Generic.List<TypedValue> { new((int)LispDataType.ListBegin) };
        NanoProfileBuffer.Pair(values, "Status", "Error");
        NanoProfileBuffer.Pair(values, "ErrorCode", code);
        values.Add(new TypedValue((int)LispDataType.ListEnd));
        return new ResultBuffer(values.ToArray());
    }
}
