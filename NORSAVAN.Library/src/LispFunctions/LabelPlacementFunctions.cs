/*
 * Gives LISP code three label operations on the active drawing: repositioning existing labels,
 * creating level labels and creating point labels. Each operation has one entry point that passes
 * apply true and one that passes false. Each pair shares a private method that checks the flat
 * argument list, builds option and spec objects, and calls LabelPlacementService with the apply
 * flag. The returned batch is serialized into nested (key value) lists. Validation failures and
 * CAD-runtime, argument, invalid-operation and arithmetic exceptions all become an error list with
 * a code instead of reaching LISP.
 */
using System;
using System.Collections.Generic;
using HostMgd.ApplicationServices;
using Teigha.DatabaseServices;
using Teigha.Geometry;
using Teigha.Runtime;
using NORSAVAN.Library.CadUtils;
using NORSAVAN.Library.CadUtils.Placement;

namespace NORSAVAN.Library.LispFunctions;

public class LabelPlacementFunctions
{
    [LispFunction("NORSAVAN_FindLabelPositions")]
    public ResultBuffer Find(ResultBuffer arguments)
    {
        // Find and Place differ only in the apply flag given to the service.
        return Run(arguments, apply: false);
    }

    [LispFunction("NORSAVAN_PlaceLabels")]
    public ResultBuffer Place(ResultBuffer arguments)
    {
        return Run(arguments, apply: true);
    }

    // Level labels: (arrangement style height layer frame direction offset
    // [exclusions] {point elevation text}...), arrangement "Text"|"Callout",
    // direction 0 or 1.
    [LispFunction("NORSAVAN_CreateLevelLabels")]
    public ResultBuffer CreateLevel(ResultBuffer arguments)
    {
        // true is the apply flag; PreviewLevel passes false through the same path.
        return RunLevel(arguments, true);
    }

    [LispFunction("NORSAVAN_PreviewLevelLabels")]
    public ResultBuffer PreviewLevel(ResultBuffer arguments)
    {
        return RunLevel(arguments, false);
    }

    // NORSAVAN_CreatePointLabels (mode style height layer exclusions item...),
    // item ::= (anchor elevation frame offset text color) and, for
    // RadialCallout, a final base point. Every spec is validated before any
    // placement so partial application cannot occur.
    [LispFunction("NORSAVAN_CreatePointLabels")]
    public ResultBuffer CreatePoint(ResultBuffer arguments)
    {
        return RunPoint(arguments, apply: true);
    }

    [LispFunction("NORSAVAN_PreviewPointLabels")]
    public ResultBuffer PreviewPoint(ResultBuffer arguments)
    {
        return RunPoint(arguments, apply: false);
    }

    /// <summary>
    /// Argument layout: mode, style, height, layer and exclusions text at indices 0 to 4, then
    /// items of six values each, or seven for RadialCallout. The options' NominalOffset is read
    /// from index 8, which is the offset slot of the first item.
    /// </summary>
    private static ResultBuffer RunPoint(ResultBuffer arguments, bool apply)
    {
        try
        {
            var document = Application.DocumentManager.MdiActiveDocument;
            if (document is null) return Error("NoDocument");
            var args = arguments?.AsArray();
            // 11 is the five header values plus one six-value item, the smallest call that can
            // pass.
            if (args is null || args.Length < 11) return Error("InvalidArguments");
            if (args[0].Value is not string mode ||
                (mode != "Text" && mode != "Callout" && mode != "RadialCallout") ||
                args[1].Value is not string style ||
                args[3].Value is not string layer ||
                args[4].Value is not string exclusions)
                return Error("InvalidPointLabelOptions");
            var radial = mode == "RadialCallout";
            var stride = radial ? 7 : 6;
            // Example: RadialCallout with two items has 5 + 2 × 7 = 19 values, and (19 − 5) % 7 is
            // 0. With 18 values the remainder is not 0, so the call is rejected.
            if ((args.Length - 5) % stride != 0) return Error("InvalidArguments");
            // Frame is 0 here because each spec carries its own frame, set below.
            var options = new LevelLabelOptions
            {
                Callout = mode != "Text",
                Style = style,
                Height = Number(args[2]),
                Layer = layer,
                Frame = 0,
                NominalOffset = Number(args[8]),
                IgnoredSamples = PlacementExclusions.Normalize(exclusions)
            };
            var specs = new List<LevelLabelSpec>();
            for (var i = 5; i < args.Length; i += stride)
            {
                // This check covers only the types of anchor, text, colour and base point.
                // Elevation, frame and offset go through Number, which throws ArgumentException
                // for non-numbers; the handler below returns that message as the error code.
                if (args[i].TypeCode != (int)LispDataType.Point3d ||
                    args[i].Value is not Point3d anchor ||
                    args[i + 4].Value is not string text ||
                    (args[i + 5].TypeCode != (int)LispDataType.Int16 &&
                     args[i + 5].TypeCode != (int)LispDataType.Int32) ||
                    (radial && (args[i + 6].TypeCode != (int)LispDataType.Point3d ||
                                args[i + 6].Value is not Point3d)))
                    return Error("InvalidPointLabelSpec");
                var color = Convert.ToInt32(args[i + 5].Value);
                // Indices 0 to 256 pass. A value such as 300 or −1 returns InvalidPointLabelColor
                // before any spec reaches the service.
                if (color is < 0 or > 256) return Error("InvalidPointLabelColor");
                // ProjectBase is set only for radial items, whose seventh value was checked above
                // to be a point.
                specs.Add(new LevelLabelSpec(anchor, Number(args[i + 1]), text)
                {
                    Frame = Number(args[i + 2]),
                    NominalOffset = Number(args[i + 3]),
                    ColorIndex = (short)color,
                    ProjectBase = radial ? (Point3d)args[i + 6].Value : null,
                    MaskScale = 1.1,
                    UseMaskClearance = false
                });
            }
            // includeCreated true adds the list of created label ids to the reply.
            return Serialize(LabelPlacementService.CreateLevel(
                document.Database, options, specs, apply), includeCreated: true);
        }
        catch (Teigha.Runtime.Exception ex)
        {
            // nanoCAD errors are reported as "CAD:" plus the status. An ArithmeticException,
            // including overflow from Convert, becomes InvalidNumericRange.
            return Error($"CAD:{ex.ErrorStatus}");
        }
        catch (ArgumentException ex) { return Error(ex.Message); }
        catch (InvalidOperationException ex) { return Error(ex.Message); }
        catch (ArithmeticException) { return Error("InvalidNumericRange"); }
    }

    // Creates label objects only when apply is true.
    private static ResultBuffer RunLevel(ResultBuffer arguments, bool apply)
    {
        try
        {
            var document = Application.DocumentManager.MdiActiveDocument;
            if (document is null) return Error("NoDocument");
            var args = arguments?.AsArray();
            // Seven options, an optional exclusions string, then at least one
            // (point elevation text) spec.
            if (args is null || args.Length < 10) return Error("InvalidArguments");
            // An exclusions text at index 7 moves the first spec to index 8; otherwise index 7 is
            // the first spec's anchor point. Example: seven options, exclusions and two specs make
            // 14 values, so cursor is 8 and (14 − 8) % 3 is 0.
            var cursor = args[7].Value is string ? 8 : 7;
            // At least one whole (point elevation text) spec must follow the cursor.
            if (args.Length < cursor + 3 || (args.Length - cursor) % 3 != 0)
                return Error("InvalidArguments");
            if (args[0].Value is not string arrangement ||
                (arrangement != "Text" && arrangement != "Callout") ||
                args[1].Value is not string style ||
                args[3].Value is not string layer ||
                (args[5].TypeCode != (int)LispDataType.Int16 &&
                 args[5].TypeCode != (int)LispDataType.Int32))
                return Error("InvalidLevelLabelOptions");
            // Direction must be 0 or 1, and 1 sets Split.
            var direction = Convert.ToInt32(args[5].Value);
            if (direction is < 0 or > 1) return Error("InvalidLevelLabelOptions");
            var options = new LevelLabelOptions
            {
                Callout = arrangement == "Callout",
                Style = style,
                Height = Number(args[2]),
                Layer = layer,
                Frame = Number(args[4]),
                Split = direction == 1,
                NominalOffset = Number(args[6])
            };
            // Without an exclusions argument, the text "[]" is passed instead of a normalized
            // value.
            options.IgnoredSamples = cursor == 8
                ? PlacementExclusions.Normalize((string)args[7].Value)
                : "[]";
            var specs = new List<LevelLabelSpec>();
            for (var i = cursor; i < args.Length; i += 3)
            {
                // A bad spec returns an error before the service is called, so no spec from the
                // call is passed on. A non-numeric elevation is caught by Number in the same way.
                if (args[i].TypeCode != (int)LispDataType.Point3d ||
                    args[i].Value is not Point3d anchor ||
                    args[i + 2].Value is not string text)
                    return Error("InvalidLevelLabelSpec");
                specs.Add(new LevelLabelSpec(anchor, Number(args[i + 1]), text));
            }
            return Serialize(LabelPlacementService.CreateLevel(
                document.Database, options, specs, apply), includeCreated: true);
        }
        catch (Teigha.Runtime.Exception ex)
        {
            return Error($"CAD:{ex.ErrorStatus}");
        }
        catch (ArgumentException ex) { return Error(ex.Message); }
        catch (InvalidOperationException ex) { return Error(ex.Message); }
        catch (ArithmeticException) { return Error("InvalidNumericRange"); }
    }

    // Accepts reals and integers; anything else is a controlled failure.
    private static double Number(TypedValue value)
    {
        // Int16, Int32 and Double are widened to double, so Int16 5 becomes 5.0. Other types throw
        // ArgumentException with the message InvalidNumericArgument, which the callers' handlers
        // return as the error code.
        if (value.TypeCode != (int)LispDataType.Double &&
            value.TypeCode != (int)LispDataType.Int16 &&
            value.TypeCode != (int)LispDataType.Int32)
            throw new ArgumentException("InvalidNumericArgument");
        return Convert.ToDouble(value.Value);
    }

    /// <summary>
    /// Arguments are triples of label entity id, leader end point and a number. Six values make two
    /// requests, while five are rejected as InvalidArguments.
    /// </summary>
    private static ResultBuffer Run(ResultBuffer arguments, bool apply)
    {
        try
        {
            var document = Application.DocumentManager.MdiActiveDocument;
            if (document is null) return Error("NoDocument");
            var args = arguments?.AsArray();
            if (args is null || args.Length == 0 || args.Length % 3 != 0)
                return Error("InvalidArguments");
            var requests = new List<LabelPlacementRequest>();
            for (var i = 0; i < args.Length; i += 3)
            {
                if (args[i].TypeCode != (int)LispDataType.ObjectId ||
                    args[i].Value is not ObjectId labelId ||
                    args[i + 1].TypeCode != (int)LispDataType.Point3d ||
                    args[i + 1].Value is not Point3d leaderEnd ||
                    (args[i + 2].TypeCode != (int)LispDataType.Int16 &&
                     args[i + 2].TypeCode != (int)LispDataType.Int32 &&
                     args[i + 2].TypeCode != (int)LispDataType.Double))
                    return Error("InvalidPlacementRequest");
                // The third value may be Int16, Int32 or Double and is converted to double.
                requests.Add(new LabelPlacementRequest(
                    labelId, leaderEnd, Convert.ToDouble(args[i + 2].Value)));
            }
            // includeCreated false leaves out the Created list; this path works on label ids the
            // caller already supplied.
            return Serialize(LabelPlacementService.Place(
                document.Database, requests, apply), includeCreated: false);
        }
        catch (Teigha.Runtime.Exception ex)
        {
            return Error($"CAD:{ex.ErrorStatus}");
        }
        catch (ArgumentException ex) { return Error(ex.Message); }
        catch (InvalidOperationException ex) { return Error(ex.Message); }
        catch (ArithmeticException) { return Error("InvalidNumericRange"); }
    }

    /// <summary>
    /// Output shape: (("Version" "1.0") ("Status" "Ok") ("ApproximateObstacles" n) [("Created" (id
    /// …))] ("Results" ((…) …))). Each result is itself a list of (key value) pairs.
    /// </summary>
    private static ResultBuffer Serialize(
        LabelPlacementBatch batch,
        bool includeCreated)
    {
        var values = new List<TypedValue>();
        values.Add(new TypedValue((int)LispDataType.ListBegin));
        Field(values, "Version", LispDataType.Text, "1.0");
        Field(values, "Status", LispDataType.Text, "Ok");
        Field(values, "ApproximateObstacles", LispDataType.Int32, batch.ApproximateObstacles);
        if (includeCreated)
        {
            values.Add(new TypedValue((int)LispDataType.ListBegin));
            values.Add(new TypedValue((int)LispDataType.Text, "Created"));
            values.Add(new TypedValue((int)LispDataType.ListBegin));
            // Created lists only results that were applied and carry a non-null id.
            foreach (var created in batch.Results)
                if (created.Applied && !created.LabelId.IsNull)
                    values.Add(new TypedValue((int)LispDataType.ObjectId, created.LabelId));
            values.Add(new TypedValue((int)LispDataType.ListEnd));
            values.Add(new TypedValue((int)LispDataType.ListEnd));
        }
        values.Add(new TypedValue((int)LispDataType.ListBegin));
        values.Add(new TypedValue((int)LispDataType.Text, "Results"));
        values.Add(new TypedValue((int)LispDataType.ListBegin));
        foreach (var result in batch.Results)
        {
            values.Add(new TypedValue((int)LispDataType.ListBegin));
            // Entity is omitted when the result has no label id, so readers must look entries up
            // by key rather than by position.
            if (!result.LabelId.IsNull)
                Field(values, "Entity", LispDataType.ObjectId, result.LabelId);
            Field(values, "Center", LispDataType.Point3d, result.Center);
            Field(values, "OriginalCenter", LispDataType.Point3d, result.OriginalCenter);
            Field(values, "Offset", LispDataType.Double, result.Offset);
            // Boolean flags are written as Int16 1 or 0.
            Field(
                values,
                "Preserved",
                LispDataType.Int16,
                (short)(result.Preserved ? 1 : 0));
            // Status is derived from the conflict count: 0 gives "Free", and any other count, e.g.
            // 2, gives "Conflict".
            Field(values, "Status",
                LispDataType.Text,
                result.Conflicts == 0 ? "Free" : "Conflict");
            Field(values, "OverlapScore", LispDataType.Double, result.OverlapScore);
            Field(values, "Conflicts", LispDataType.Int32, result.Conflicts);
            Field(values, "Candidates", LispDataType.Int32, result.Candidates);
            Field(
                values,
                "Applied",
                LispDataType.Int16,
                (short)(result.Applied ? 1 : 0));
            values.Add(new TypedValue((int)LispDataType.ListEnd));
        }
        // Three closes in turn: the list of results, the ("Results" …) pair, and the outer list
        // opened at the top.
        values.Add(new TypedValue((int)LispDataType.ListEnd));
        values.Add(new TypedValue((int)LispDataType.ListEnd));
        values.Add(new TypedValue((int)LispDataType.ListEnd));
        return new ResultBuffer([.. values]);
    }

    private static void Field(
        List<TypedValue> target,
        string key,
        LispDataType type,
        object value)
    {
        // Writes one (key value) sublist. The caller picks the type code, so the value must suit
        // it.
        target.Add(new TypedValue((int)LispDataType.ListBegin));
        target.Add(new TypedValue((int)LispDataType.Text, key));
        target.Add(new TypedValue((int)type, value));
        target.Add(new TypedValue((int)LispDataType.ListEnd));
    }

    /// <summary>
    /// Error shape: (("Status" "Error") ("ErrorCode" code)). The code is a fixed string, an
    /// exception message, or "CAD:" followed by the error status.
    /// </summary>
    private static ResultBuffer Error(string code)
    {
        List<TypedValue> values = [new(
            (int)LispDataType.ListBegin)];
        Field(values, "Status", LispDataType.Text, "Error");
        Field(values, "ErrorCode", LispDataType.Text, code);
        values.Add(new TypedValue((int)LispDataType.ListEnd));
        return new ResultBuffer([.. values]);
    }
}
