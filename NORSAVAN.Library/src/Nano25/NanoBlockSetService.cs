/*
 * Converts a named set of block definitions to non-annotative ones in two calls. Plan checks the
 * names and current definitions and lets the policy choose a mode; for the "Convert" mode it also
 * checks every insert and stores the plan under a fresh token in a shared table. Commit, given
 * that token, checks that the definitions are unchanged and that a staged definition under the
 * plan's prefix exists for every name. It then swaps names, rebinds every insert to its staged
 * definition, strips annotation data, restores the captured geometry and erases the originals, all
 * in one transaction. Abort instead erases the staged definitions and drops the token.
 */
using NORSAVAN.Library.CadUtils;
using NORSAVAN.Library.Nano25.Adapters;
using Teigha.DatabaseServices;
using Teigha.Geometry;
using Teigha.Runtime;

namespace NORSAVAN.Library.Nano25;

internal static class NanoBlockSetService
{
    /// <summary>
    /// Plans waiting for Commit or Abort, keyed by token with case-sensitive comparison; an entry
    /// is removed only after one of those calls commits, so a failed Commit leaves the token usable
    /// again.
    /// </summary>
    static readonly Dictionary<string,NanoBlockSetPlan> Pending = new(StringComparer.Ordinal);
    /// <summary>
    /// Set at the start of each phase and, in Commit, per block name or insert handle, so after an
    /// exception it shows the step last entered; it becomes "Committed" only after the transaction
    /// commits.
    /// </summary>
    internal static string Stage{get;private set;}="Idle";
    /// <summary>
    /// Only "Convert" plans get a token and enter Pending; for "Normal" the attribute and reference
    /// checks are skipped. A name with no definition keeps ObjectId.Null as its original and is not
    /// checked further.
    /// </summary>
    internal static NanoBlockSetPlan Plan(Database database,string[] names)
    {Stage="Plan";
        // Accepts 1 to 256 names, each a variant name, with no two equal when case is ignored;
        // e.g. "A" and "a" together are rejected.
        if(names.Length==0||names.Length>256||names.Any(name=>!DeviationBlockNames.IsVariant(name))||names.Distinct(StringComparer.OrdinalIgnoreCase).Count()!=names.Length)
            throw new ArgumentException("InvalidBlockSetNames");
        // All names must be in one family: either all start with NORSAVAN_V_ (ignoring case) or
        // none do, so this flag must have exactly one distinct value.
        if(names.Select(name=>name.StartsWith("NORSAVAN_V_",StringComparison.OrdinalIgnoreCase)).Distinct().Count()!=1)
            throw new ArgumentException("MixedBlockFamilies");
        // The transaction only reads here and is disposed without Commit.
        using var transaction=database.TransactionManager.StartTransaction();
        var table=(BlockTable)transaction.GetObject(database.BlockTableId,OpenMode.ForRead);
        var originals=names.Select(name=>table.Has(name)?table[name]:ObjectId.Null).ToArray();
        var records=originals.Select(id=>id.IsNull?null:ReadDefinition(id,transaction)).ToArray();
        // The policy sees, per name, whether a definition exists and whether it is annotative, and
        // returns the mode string.
        var mode=NanoBlockSetPolicy.Decide(records.Select(record=>(record!=null,record?.Annotative==AnnotativeStates.True)));
        var plan=new NanoBlockSetPlan{Database=database,Mode=mode,Names=names,Originals=originals};
        if(mode=="Normal")return plan;
        // For non-Normal modes each existing definition needs at least one attribute definition,
        // and definitions outside the NORSAVAN_V_ family also need a VALUE tag.
        foreach(var record in records.Where(record=>record!=null)!)
        {
            var attributes=BlockAttributeSynchronizer.ReadDefinitions(record,transaction);
            if(attributes.Count==0)throw new ArgumentException("MissingValueAttributes:"+record.Name);
            if(!record.Name.StartsWith("NORSAVAN_V_",StringComparison.OrdinalIgnoreCase)&&!attributes.ContainsKey("VALUE"))throw new ArgumentException("MissingValueAttributes:"+record.Name);
        }
        if(mode=="Convert")
        {
            // Enforced here as well as in Commit, so no token is issued while the undo-recording
            // requirement fails.
            NanoHostContext.RequireUndoRecording();
            foreach(var definition in records.Where(record=>record!=null)!)
            {
                // Extension data and every insert are checked before a token is issued; Commit
                // repeats these checks because the drawing may change in between.
                ValidateDefinitionData(definition,transaction);
                foreach(var reference in References(definition,transaction))ValidateReference(reference,transaction);
            }
            // A 32-hex-digit GUID without dashes is the token, and it later becomes part of the
            // retired block names.
            plan.Token=Guid.NewGuid().ToString("N");Pending.Add(plan.Token,plan);
        }
        return plan;
    }

    /// <summary>
    /// Returns the number of inserts rebound. Four passes share one transaction: validate and
    /// capture geometry, rename definitions, rebind inserts, erase originals. If any check throws,
    /// the transaction is disposed without Commit and the token stays in Pending.
    /// </summary>
    internal static int Commit(Database database,string token,int arrowType)
    {
        Stage="Commit:Validate";
        // arrowType must be 0 or 1; it is used only by the annotation cache update at the end.
        var plan=Find(database,token);if(arrowType<0||arrowType>1)throw new ArgumentException("InvalidArrowType");
        NanoHostContext.RequireUndoRecording();
        using var transaction=database.TransactionManager.StartTransaction();
        var table=(BlockTable)transaction.GetObject(database.BlockTableId,OpenMode.ForRead);
        var originals=new BlockTableRecord?[plan.Names.Length];var conversions=new BlockTableRecord[plan.Names.Length];
        var references=new List<(BlockReference Reference,BlockTableRecord Conversion,ReferenceGeometry Geometry)>();
        for(int i=0;i<plan.Names.Length;i++)
        {
            var ownerName=plan.Names[i];
            Stage="Commit:Validate:"+ownerName;
            var current=table.Has(ownerName)?table[ownerName]:ObjectId.Null;
            // The definition under each name must still be the one seen by Plan (or still absent),
            // so one replaced, added or removed since then fails the commit.
            if(current!=plan.Originals[i])throw new ArgumentException("BlockSetChanged:"+ownerName);
            var stagingName=plan.Prefix+ownerName;
            if(!table.Has(stagingName))throw new ArgumentException("IncompleteStagedBlockSet:"+ownerName);
            var conversion=ReadDefinition(table[stagingName],transaction);
            // The staged definition must be plain: not annotative, without annotation scale
            // contexts, and not inserted anywhere.
            if(conversion.Annotative==AnnotativeStates.True||HasContexts(conversion,transaction)||References(conversion,transaction).Any())throw new ArgumentException("InvalidStagedDefinition:"+ownerName);
            var conversionAttributes=BlockAttributeSynchronizer.ReadDefinitions(conversion,transaction);
            if(conversionAttributes.Count==0)throw new ArgumentException("MissingValueAttributes:"+ownerName);
            conversions[i]=conversion;
            if(!plan.Originals[i].IsNull)
            {
                var original=ReadDefinition(plan.Originals[i],transaction);
                originals[i]=original;
                ValidateDefinitionData(original,transaction);
                // Tag sets of the original and staged definitions must match ignoring case;
                // SetEquals uses this set's case-insensitive comparer, so {Value, Size} equals
                // {VALUE, SIZE}.
                if(!new HashSet<string>(BlockAttributeSynchronizer.ReadDefinitions(original,transaction).Keys,StringComparer.OrdinalIgnoreCase)
                    .SetEquals(conversionAttributes.Keys))
                    throw new ArgumentException("IncompatibleBlockSetAttributes:"+ownerName);
                foreach(var reference in References(original,transaction))
                {
                    ValidateReference(reference,transaction);
                    // Each insert's live attribute tags must be unique ignoring case and must
                    // match the staged tags, so every attribute has exactly one counterpart after
                    // rebinding.
                    var inserted=reference.AttributeCollection.Cast<ObjectId>().Where(id=>!id.IsErased)
                        .Select(id=>((AttributeReference)transaction.GetObject(id,OpenMode.ForRead)).Tag).ToArray();
                    if(inserted.Length!=inserted.Distinct(StringComparer.OrdinalIgnoreCase).Count()||!new HashSet<string>(inserted,StringComparer.OrdinalIgnoreCase).SetEquals(conversionAttributes.Keys))
                        throw new ArgumentException("IncompatibleInsertAttributes:"+reference.Handle.ToString());
                    // Geometry is captured here, before any rename or rebind, so it reflects the
                    // insert as currently drawn.
                    references.Add((reference,conversion,new ReferenceGeometry(reference,transaction)));
                }
            }
        }
        // Each original is renamed to a retired name before its staged definition takes the real
        // name, because two block table records cannot share a name; e.g. with token t the first
        // original becomes NORSAVAN_NC25_RETIRED_t_0.
        for(int i=0;i<plan.Names.Length;i++)
        {
            Stage="Commit:Rename:"+plan.Names[i];
            var original=originals[i];var conversion=conversions[i];conversion.UpgradeOpen();
            if(original!=null)
            {
                // The staged definition takes the original's base point, units, scaling rule,
                // explode flag and xdata, and then loses any annotative data.
                conversion.Origin=original.Origin;conversion.Units=original.Units;conversion.BlockScaling=original.BlockScaling;conversion.Explodable=original.Explodable;
                using(var xdata=original.XData)if(xdata!=null)conversion.XData=xdata;
                ClearAnnotation(conversion,transaction);
                original.UpgradeOpen();original.Name="NORSAVAN_NC25_RETIRED_"+token+"_"+i;
            }
            conversion.Name=plan.Names[i];
        }
        // Each captured insert is pointed at its staged definition and stripped of annotation data
        // on itself and its attributes, then given back its captured transform and attribute
        // geometry; an insert still annotative afterwards fails the commit.
        foreach(var (reference,conversion,geometry) in references)
        {
            Stage="Commit:Rebind:"+reference.Handle.ToString();
            reference.UpgradeOpen();reference.BlockTableRecord=conversion.ObjectId;
            Stage="Commit:ClearAnnotation:"+reference.Handle.ToString();
            ClearAnnotation(reference,transaction);
            foreach(ObjectId attributeId in reference.AttributeCollection)if(!attributeId.IsErased)ClearAnnotation(transaction.GetObject(attributeId,OpenMode.ForWrite),transaction);
            Stage="Commit:RestoreGeometry:"+reference.Handle.ToString();
            geometry.Restore(reference,transaction);
            if(reference.Annotative==AnnotativeStates.True||HasContexts(reference,transaction))throw new ArgumentException("AnnotationConversionFailed:"+reference.Handle.ToString());
            // Marks the insert's graphics as modified so its display is regenerated.
            reference.RecordGraphicsModified(true);
        }
        // An original is erased only when no live insert still points at it; any insert not
        // captured in the first pass makes this throw.
        foreach(var original in originals.Where(record=>record!=null)!)
        {
            Stage="Commit:EraseDefinition:"+original.Handle.ToString();
            if(References(original,transaction).Any())throw new ArgumentException("RemainingBlockReferences");
            original.Erase();
        }
        Stage="Commit:Cache";
        // The cache is updated inside the same transaction, so it commits or rolls back together
        // with the conversion.
        BlockAnnotationService.RecordOrdinaryDefinitions(database,transaction,plan.Names,arrowType);
        transaction.Commit();Pending.Remove(token);Stage="Committed";return references.Count;
    }

    /// <summary>
    /// Erases any staged definition found under the plan's prefix, skipping names without one, and
    /// throws if a staged definition is already inserted; the token is removed only after the
    /// transaction commits.
    /// </summary>
    internal static void Abort(Database database,string token)
    {
        Stage="AbortStaging";
        var plan=Find(database,token);
        using var transaction=database.TransactionManager.StartTransaction();
        var table=(BlockTable)transaction.GetObject(database.BlockTableId,OpenMode.ForRead);
        foreach(var name in plan.Names)if(table.Has(plan.Prefix+name))
        {
            var staged=ReadDefinition(table[plan.Prefix+name],transaction);
            if(References(staged,transaction).Any())throw new ArgumentException("StagingDefinitionInUse");
            staged.UpgradeOpen();staged.Erase();
        }
        transaction.Commit();Pending.Remove(token);
    }

    /// <summary>
    /// A token is bound to the database it was planned in; used with another database it is
    /// reported as unknown.
    /// </summary>
    static NanoBlockSetPlan Find(Database database,string token)
    {
        if(!Pending.TryGetValue(token,out var plan)||plan.Database!=database)throw new ArgumentException("UnknownBlockSetToken");
        return plan;
    }

    /// <summary>
    /// Opens a definition for read and rejects layouts, external references and dynamic blocks.
    /// </summary>
    static BlockTableRecord ReadDefinition(ObjectId id,Transaction transaction)
    {
        var record=(BlockTableRecord)transaction.GetObject(id,OpenMode.ForRead);
        if(record.IsLayout||record.IsFromExternalReference||record.IsDynamicBlock)
            throw new ArgumentException("UnsupportedBlockSetDefinition:"+record.Name);
        return record;
    }

    /// <summary>
    /// Lazily yields the non-erased inserts whose BlockTableRecord is this definition, dropping ids
    /// that point at another record; each enumeration reads the drawing as it is at that moment.
    /// </summary>
    static IEnumerable<BlockReference> References(BlockTableRecord record,Transaction transaction)
    {
        foreach(ObjectId id in record.GetBlockReferenceIds(true,true))
            if(!id.IsErased&&transaction.GetObject(id,OpenMode.ForRead) is BlockReference reference&&reference.BlockTableRecord==record.ObjectId)
                yield return reference;
    }

    /// <summary>
    /// Rejects dynamic inserts and any insert or live attribute on a locked layer, since Commit
    /// later opens these objects for write.
    /// </summary>
    static void ValidateReference(BlockReference reference,Transaction transaction)
    {
        if(reference.IsDynamicBlock)throw new ArgumentException("DynamicBlockNotSupported");
        foreach(var entity in new Entity[]{reference}.Concat(reference.AttributeCollection.Cast<ObjectId>().Where(id=>!id.IsErased)
            .Select(id=>(Entity)transaction.GetObject(id,OpenMode.ForRead))))
            if(((LayerTableRecord)transaction.GetObject(entity.LayerId,OpenMode.ForRead)).IsLocked)
                throw new ArgumentException("LockedBlockSetLayer:"+entity.Handle.ToString());
    }

    /// <summary>
    /// Allows no extension dictionary, or one holding only the context manager with nothing but the
    /// annotation scales entry under it; an empty manager passes and any other key throws.
    /// </summary>
    static void ValidateDefinitionData(BlockTableRecord definition,Transaction transaction)
    {
        if(definition.ExtensionDictionary.IsNull)return;
        var dictionary=(DBDictionary)transaction.GetObject(definition.ExtensionDictionary,OpenMode.ForRead);
        foreach(DBDictionaryEntry entry in dictionary)
        {
            if(entry.Key!="AcDbContextDataManager")
                throw new ArgumentException("UnsupportedDefinitionData:"+definition.Name+":"+entry.Key);
            var manager=(DBDictionary)transaction.GetObject(entry.Value,OpenMode.ForRead);
            foreach(DBDictionaryEntry context in manager)
                if(context.Key!="ACDB_ANNOTATIONSCALES")
                    throw new ArgumentException("UnsupportedDefinitionContext:"+definition.Name);
        }
    }

    /// <summary>
    /// True only when the extension dictionary holds the context manager and that holds the
    /// annotation scales entry; a missing level gives false.
    /// </summary>
    static bool HasContexts(DBObject entity,Transaction transaction)
    {
        if(entity.ExtensionDictionary.IsNull)return false;
        var dictionary=(DBDictionary)transaction.GetObject(entity.ExtensionDictionary,OpenMode.ForRead);
        return dictionary.Contains("AcDbContextDataManager")&&((DBDictionary)transaction.GetObject(dictionary.GetAt("AcDbContextDataManager"),OpenMode.ForRead)).Contains("ACDB_ANNOTATIONSCALES");
    }

    /// <summary>
    /// Removes the AcadAnnotative xdata and the annotation scales dictionary with everything under
    /// it, and the manager too once empty, so HasContexts is false afterwards.
    /// </summary>
    static void ClearAnnotation(DBObject entity,Transaction transaction)
    {
        if(!entity.IsWriteEnabled)entity.UpgradeOpen();
        using(var xdata=entity.GetXDataForApplication("AcadAnnotative"))
            if(xdata!=null)using(var reset=new ResultBuffer(new TypedValue(1001,"AcadAnnotative")))entity.XData=reset;
        if(!HasContexts(entity,transaction))return;
        var extension=(DBDictionary)transaction.GetObject(entity.ExtensionDictionary,OpenMode.ForWrite);
        var internalData=(DBDictionary)transaction.GetObject(extension.GetAt("AcDbContextDataManager"),OpenMode.ForWrite);
        var scales=internalData.GetAt("ACDB_ANNOTATIONSCALES");
        // The entry is detached from its parent before its objects are erased.
        internalData.Remove("ACDB_ANNOTATIONSCALES");
        EraseOwned(scales,transaction);
        if(internalData.Count==0){extension.Remove("AcDbContextDataManager");internalData.Erase();}
    }

    /// <summary>
    /// Erases children depth first before the object itself; children are copied to an array before
    /// erasing, and erased ones are skipped.
    /// </summary>
    static void EraseOwned(ObjectId id,Transaction transaction)
    {
        var owned=transaction.GetObject(id,OpenMode.ForWrite);
        if(owned is DBDictionary dictionary)
            foreach(ObjectId child in dictionary.Cast<DBDictionaryEntry>().Select(entry=>entry.Value).ToArray())
                if(!child.IsErased)EraseOwned(child,transaction);
        owned.Erase();
    }

    /// <summary>
    /// Snapshot of an insert's transform and live attributes, taken before rebinding and reapplied
    /// afterwards.
    /// </summary>
    sealed class ReferenceGeometry
    {
        readonly Matrix3d transform;
        readonly AttributeGeometry[] attributes;

        internal ReferenceGeometry(BlockReference reference,Transaction transaction)
        {
            transform=reference.BlockTransform;
            attributes=reference.AttributeCollection.Cast<ObjectId>().Where(id=>!id.IsErased)
                .Select(id=>new AttributeGeometry((AttributeReference)transaction.GetObject(id,OpenMode.ForRead))).ToArray();
        }

        internal void Restore(BlockReference reference,Transaction transaction)
        {
            reference.BlockTransform=transform;
            foreach(var attribute in attributes)attribute.Restore(transaction);
            // Each of the 16 matrix entries must match within 1e-9 times the larger of 1 and the
            // entry's size: an entry of 1000 allows 1e-6, one of 0.5 allows 1e-9.
            var expected=transform.ToArray();
            var actual=reference.BlockTransform.ToArray();
            for(int i=0;i<expected.Length;i++)
                if(Math.Abs(expected[i]-actual[i])>1e-9*Math.Max(1,Math.Abs(expected[i])))
                    throw new ArgumentException("EffectiveBlockTransformChanged:"+reference.Handle.ToString());
        }
    }

    /// <summary>
    /// Copy of an attribute's text placement, found again by object id; the multiline text fields
    /// are filled only for multiline attributes and otherwise keep their defaults.
    /// </summary>
    sealed class AttributeGeometry
    {
        readonly ObjectId id;
        readonly Point3d position;
        readonly Point3d alignment;
        readonly Vector3d normal;
        readonly AttachmentPoint justify;
        readonly double height;
        readonly double rotation;
        readonly double width;
        readonly double oblique;
        readonly double thickness;
        readonly bool mirrorX;
        readonly bool mirrorY;
        readonly bool defaultAlignment;
        readonly bool mtext;
        readonly string contents=string.Empty;
        readonly Point3d textLocation;
        readonly Vector3d textNormal;
        readonly double textWidth;
        readonly double textHeight;
        readonly double textRotation;
        readonly AttachmentPoint textAttachment;

        internal AttributeGeometry(AttributeReference attribute)
        {
            id=attribute.ObjectId;
            position=attribute.Position;
            alignment=attribute.AlignmentPoint;
            normal=attribute.Normal;
            justify=attribute.Justify;
            height=attribute.Height;
            rotation=attribute.Rotation;
            width=attribute.WidthFactor;
            oblique=attribute.Oblique;
            thickness=attribute.Thickness;
            mirrorX=attribute.IsMirroredInX;
            mirrorY=attribute.IsMirroredInY;
            defaultAlignment=attribute.IsDefaultAlignment;
            mtext=attribute.IsMTextAttribute;
            if(mtext)
            {
                using var value=attribute.MTextAttribute;
                contents=value.Contents;
                textLocation=value.Location;
                textNormal=value.Normal;
                textWidth=value.Width;
                textHeight=value.TextHeight;
                textRotation=value.Rotation;
                textAttachment=value.Attachment;
            }
        }

        internal void Restore(Transaction transaction)
        {
            // Position is written after the other text properties, and then the alignment point
            // only when the attribute did not use default alignment.
            var attribute=(AttributeReference)transaction.GetObject(id,OpenMode.ForWrite);
            attribute.Normal=normal;attribute.Justify=justify;attribute.Height=height;attribute.Rotation=rotation;
            attribute.WidthFactor=width;attribute.Oblique=oblique;attribute.Thickness=thickness;
            attribute.IsMirroredInX=mirrorX;attribute.IsMirroredInY=mirrorY;
            attribute.Position=position;
            if(!defaultAlignment)attribute.AlignmentPoint=alignment;
            // The edited multiline text is assigned back to the attribute to apply it.
            if(mtext)
            {
                using var value=attribute.MTextAttribute;value.Normal=textNormal;value.Attachment=textAttachment;
                value.Rotation=textRotation;value.TextHeight=textHeight;value.Width=textWidth;value.Contents=contents;
                value.Location=textLocation;attribute.MTextAttribute=value;
            }
            // Fails if the attribute is still annotative or has scale contexts, or if the position
            // or a non-default alignment point moved by more than 1e-8 drawing units.
            if(attribute.Annotative==AnnotativeStates.True||HasContexts(attribute,transaction)||
                attribute.Position.DistanceTo(position)>1e-8||(!defaultAlignment&&attribute.AlignmentPoint.DistanceTo(alignment)>1e-8))
                throw new ArgumentException("AttributeConversionFailed:"+attribute.Handle.ToString());
        }
    }
}
