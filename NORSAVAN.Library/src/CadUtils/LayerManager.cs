using NORSAVAN.Library.CadUtils;
using Teigha.DatabaseServices;
using System;
using System.Collections.Generic;

namespace NORSAVAN.Library.CadUtils
{
    public static class LayerManager
    {
        public static Dictionary<String, ObjectId> GetLayers()
        {
            // Names are compared case-sensitively here, while layer names in the drawing are not.
            Dictionary<String, ObjectId> layers = new();
            using (Transaction transaction = DataProvider.Transaction)
            {
                LayerTable layerTable = transaction.GetObject(DataProvider.Db.LayerTableId, OpenMode.ForRead) as LayerTable;
                if(layerTable == null)
                {
                    return layers;
                }

                foreach (ObjectId layerId in layerTable)
                {
                    if (layerId.GetObject(OpenMode.ForRead) is not LayerTableRecord ltr)
                    {
                        continue;
                    }

                    // Xref-dependent layers are skipped.
                    if(!ltr.IsDependent)
                    {
                        layers.Add(ltr.Name, ltr.ObjectId);
                    }
                }

                transaction.Commit();
            }
            return layers;
        }

        public static ObjectId CreateLayer(String layerName, Boolean isOff = false)
        {
            ObjectId layerId = ObjectId.Null;
            using(DataProvider.Document.LockDocument())
            {
                using(Transaction transaction = DataProvider.Transaction)
                {
                    DBObject dBObject = transaction.GetObject(DataProvider.Db.LayerTableId, OpenMode.ForRead);
                    if(dBObject != null)
                    {
                        LayerTable layerTable = dBObject as LayerTable;
                        if(layerTable != null)
                        {
                            // The record is only constructed and added to the table when the
                            // name is new.
                            if(!layerTable.Has(layerName))
                            {
                                LayerTableRecord layerTableRecord = new();
                                layerTableRecord.IsOff = isOff;
                                layerTableRecord.Name = layerName;
                                layerTable.UpgradeOpen();
                                layerTable.Add(layerTableRecord);
                                transaction.AddNewlyCreatedDBObject(layerTableRecord, true);
                                layerId = layerTableRecord.ObjectId;
                            }
                            // Looks the id up again after adding, so an existing layer and a new
                            // one return the same way.
                            if(layerTable.Has(layerName))
                            {
                                layerId = layerTable[layerName];
                            }
                        }
                    }
                    transaction.Commit();
                }
            }
            // Stays ObjectId.Null when the layer table cannot be opened.
            return layerId;
        }

        public static String GetCurrentLayer()
        {
            // Returns an empty string when the current layer is xref-dependent.
            String? layerName = String.Empty;
            ObjectId layerId = DataProvider.Db.Clayer;

            using (Transaction transaction = DataProvider.Transaction)
            {
                if (transaction.GetObject(layerId, OpenMode.ForRead) is LayerTableRecord
                        { IsDependent: false } layerTableRecord)
                {
                    layerName = layerTableRecord.Name;
                }

                transaction.Commit();
            }
            return layerName;
        }
    }
}
