/*
 * Moves a linked deviation block assembly inside one open transaction. The constructor reads the
 * links and captures each block's layout, Preview may run many times to move the blocks and an
 * optional leader line, and Commit writes the links back and commits. Since every change happens
 * in that transaction, disposing without Commit aborts it and rolls back the preview moves. After
 * Commit or Dispose, Preview and Commit throw.
 */
#nullable disable
using System;
using System.Collections.Generic;
using System.Linq;
using Teigha.Geometry;
using Teigha.DatabaseServices;
using NORSAVAN.Library.Nano25.Adapters;
namespace NORSAVAN.Library.CadUtils
{
    internal sealed class DeviationMoveSession:MoveSession
    {
        private readonly Database database; private readonly Transaction transaction;
        private readonly DeviationAssembly assembly;
        private readonly BlockReference[] blocks;
        private readonly BlockVariantService.MoveLayoutSnapshot[] layouts;
        private readonly bool verticalPair;
        /// <summary>
        /// Arrow-row data from block definitions, cached by block name ignoring case so each
        /// definition is read once per session.
        /// </summary>
        private readonly Dictionary<string,VerticalArrowRows> rowsByName=new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// leaderVisible keeps the visibility the existing leader had when opened; leaderNeeded
        /// keeps the last Preview's choice for Commit.
        /// </summary>
        private Line leader; private bool leaderVisible,leaderNeeded,finished;
        internal Point3d Anchor{get{return assembly.Anchor;}}
        internal ObjectId[] BlockIds{get{return assembly.Blocks;}}
        internal DeviationMoveSession(Database database,ObjectId selected)
        {
            this.database=database;NanoHostContext.RequireUndoRecording();transaction=database.TransactionManager.StartTransaction();
            try
            {
                assembly=DeviationMoveService.ReadLinks(selected,database,transaction)??throw new ArgumentException("MoveLinksRequired");
                // The selected block goes first and the rest follow in link order, so index 0 is
                // always the picked block and pairs with firstName in Preview.
                blocks=new[]{selected}.Concat(assembly.Blocks.Where(id=>id!=selected)).Select(id=>(BlockReference)transaction.GetObject(id,OpenMode.ForWrite)).ToArray();
                verticalPair=DeviationMoveService.IsVerticalPair(blocks);
                layouts=blocks.Select(block=>BlockVariantService.CaptureForMove(block,database,transaction,verticalPair)).ToArray();
                if(!assembly.Leader.IsNull){leader=(Line)transaction.GetObject(assembly.Leader,OpenMode.ForWrite);leaderVisible=leader.Visible;}
            }
            catch{transaction.Dispose();throw;}
        }
        internal override void Preview(Point3d point,string firstName,string secondName,bool needsLeader)
        {
            if(finished)throw new InvalidOperationException("MoveSessionClosed");
            var names=new[]{firstName,secondName};
            for(int i=0;i<blocks.Length;i++)
            {
                var home=DeviationMoveService.HomePosition(assembly,Array.IndexOf(assembly.Blocks,blocks[i].ObjectId),blocks[i],names[i]);
                // A point on the anchor restores the home position. A single block without a
                // leader keeps its offset from the anchor: anchor (0,0), home (5,0) and point
                // (10,10) give (15,10). Otherwise the block goes to the point.
                var target=point.DistanceTo(Anchor)<=1E-9?home:!needsLeader&&blocks.Length==1?point+(home-Anchor):point;
                Func<string,Matrix3d,Point3d>placement=null;
                if(verticalPair)
                {
                    // With a leader, each block of the vertical pair is placed by its arrow rows
                    // relative to the other block, at index 1-i.
                    if(needsLeader)placement=VerticalPlacement(point,names[i],1-i,names[1-i]);
                    else if(layouts[i].Annotated)placement=(context,transform)=>target;
                }
                BlockVariantService.MoveForPreview(blocks[i],names[i],target,layouts[i],database,transaction,placement);
            }
            leaderNeeded=needsLeader;
            // The leader is created once, on the first preview that needs it, in the first block's
            // owner space and with that block's properties.
            if(needsLeader&&leader==null){leader=new Line(Anchor,point);leader.SetPropertiesFrom(blocks[0]);((BlockTableRecord)transaction.GetObject(blocks[0].OwnerId,OpenMode.ForWrite)).AppendEntity(leader);transaction.AddNewlyCreatedDBObject(leader,true);leaderVisible=true;}
            // A leader that was hidden when opened stays hidden, and any leader is hidden while
            // the current preview needs none.
            if(leader!=null){leader.StartPoint=Anchor;leader.EndPoint=point;leader.Visible=needsLeader&&leaderVisible;leader.RecordGraphicsModified(true);}
        }
        private Func<string,Matrix3d,Point3d> VerticalPlacement(Point3d end,string name,int peerIndex,string peerName)
        {
            if(!rowsByName.TryGetValue(name,out var rows))
            {
                var table=(BlockTable)transaction.GetObject(database.BlockTableId,OpenMode.ForRead);
                if(!table.Has(name))throw new ArgumentException("MissingBlockDefinition");
                rows=VerticalArrowRows.Read((BlockTableRecord)transaction.GetObject(table[name],OpenMode.ForRead),transaction);
                rowsByName.Add(name,rows);
            }
            int peerSide=DeviationMoveService.Side(peerName);var peerTransform=blocks[peerIndex].BlockTransform;var peerContexts=layouts[peerIndex].Contexts;
            // In each annotation context the peer's transform for that context is used if it was
            // captured, else the peer's block transform.
            return(context,transform)=>rows.InsertionAt(end,transform,peerContexts.TryGetValue(context,out var peer)?peer.Transform:peerTransform,peerSide);
        }
        internal override void Commit()
        {
            if(finished)throw new InvalidOperationException("MoveSessionClosed");
            // A leader that the last preview did not need is erased and its link cleared, so the
            // saved assembly does not point to it.
            if(leader!=null&&!leaderNeeded)leader.Erase();
            assembly.Leader=leader!=null&&leaderNeeded?leader.ObjectId:ObjectId.Null;
            DeviationMoveService.WriteLinks(assembly,transaction);
            transaction.Commit();finished=true;
        }
        public override void Dispose(){try{if(!finished)transaction.Abort();}finally{transaction.Dispose();finished=true;}}
    }
}
