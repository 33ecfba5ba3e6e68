/*
 * Reads style information from DataProvider.Db using transactions from DataProvider.Transaction.
 * It lists text, dimension and multileader styles as maps from style name to ObjectId, and returns
 * the names of the current dimension, multileader and text styles. Every method opens its own
 * transaction and reads objects ForRead only.
 */
using NORSAVAN.Library.CadUtils;

using System.Collections.Generic;

using Autodesk.AutoCAD.DatabaseServices;

namespace NORSAVAN.Library.CadUtils
{
    /// <summary>
    /// This class manages different styles in AutoCAD
    /// </summary>
    public static class StyleManager
    {
        /// <summary>
        /// Returns an empty map if the table does not open as a TextStyleTable, and skips records
        /// with an empty name. Dictionary.Add throws on a repeated name.
        /// </summary>
        public static Dictionary<string, ObjectId> GetTextStyles()
        {
            Dictionary<string, ObjectId> textStyleNames = new Dictionary<string, ObjectId>();

            using (Transaction tr = DataProvider.Transaction)
            {
                // 打开文字样式表
                TextStyleTable textStyleTable =
                    tr.GetObject(DataProvider.Db.TextStyleTableId, OpenMode.ForRead) as TextStyleTable;

                // 检查打开的对象是否为有效的文字样式表
                if (textStyleTable == null)
                {
                    // Returning here disposes the transaction without Commit; only reads were
                    // made, so nothing is lost.
                    return textStyleNames;
                }

                foreach (ObjectId id in textStyleTable)
                {
                    TextStyleTableRecord textStyleTableRecord = id.GetObject(OpenMode.ForRead) as TextStyleTableRecord;

                    // 检查打开的对象是否为有效的文字样式表记录
                    if (textStyleTableRecord != null && textStyleTableRecord.Name != string.Empty)
                    {
                        textStyleNames.Add(textStyleTableRecord.Name, textStyleTableRecord.ObjectId);
                    }
                }

                tr.Commit();
            }

            return textStyleNames;
        }

        /// <summary>
        /// Unlike GetTextStyles, records are not filtered by empty name.
        /// </summary>
        public static Dictionary<string, ObjectId> GetDimStyles()
        {
            Dictionary<string, ObjectId> dimStyleNames = new Dictionary<string, ObjectId>();

            using (Transaction tr = DataProvider.Transaction)
            {
                // 打开标注样式表
                DimStyleTable dimStyleTable =
                    tr.GetObject(DataProvider.Db.DimStyleTableId, OpenMode.ForRead) as DimStyleTable;

                // 检查打开的对象是否为有效的标注样式表
                if (dimStyleTable == null)
                {
                    return dimStyleNames;
                }

                foreach (ObjectId id in dimStyleTable)
                {
                    DimStyleTableRecord dimStyleTableRecord = id.GetObject(OpenMode.ForRead) as DimStyleTableRecord;

                    // 检查打开的对象是否为有效的标注样式表记录
                    if (dimStyleTableRecord != null)
                    {
                        dimStyleNames.Add(dimStyleTableRecord.Name, dimStyleTableRecord.ObjectId);
                    }
                }

                tr.Commit();
            }

            return dimStyleNames;
        }

        public static string GetCurrentDimStyle()
        {
            using (Transaction tr = DataProvider.Transaction)
            {
                // 获取当前标注样式
                DimStyleTableRecord dimStyleTableRecord =
                    (DimStyleTableRecord)tr.GetObject(DataProvider.Db.Dimstyle, OpenMode.ForRead);

                // The name is returned from inside the using block, so the transaction is disposed
                // without Commit.
                return dimStyleTableRecord.Name;
            }
        }


        /// <summary>
        /// Multileader styles live in a DBDictionary; each entry's Value is opened, and the map is
        /// keyed by MLeaderStyle.Name rather than by the dictionary key.
        /// </summary>
        public static Dictionary<string, ObjectId> GetMLeaderStyles()
        {
            Dictionary<string, ObjectId> mleaderStyleNames = new Dictionary<string, ObjectId>();

            using (Transaction tr = DataProvider.Transaction)
            {
                // 打开多重引线样式表
                DBDictionary mleaderStyleDict =
                    tr.GetObject(DataProvider.Db.MLeaderStyleDictionaryId, OpenMode.ForRead) as DBDictionary;

                // 检查打开的对象是否为有效的多重引线样式表
                if (mleaderStyleDict == null)
                {
                    return mleaderStyleNames;
                }

                foreach (DBDictionaryEntry entry in mleaderStyleDict)
                {
                    MLeaderStyle mleaderStyle = tr.GetObject(entry.Value, OpenMode.ForRead) as MLeaderStyle;

                    // 检查打开的对象是否为有效的多重引线样式表记录
                    if (mleaderStyle != null)
                    {
                        mleaderStyleNames.Add(mleaderStyle.Name, mleaderStyle.ObjectId);
                    }
                }

                tr.Commit();
            }

            return mleaderStyleNames;
        }

        public static string GetCurrentMLeaderStyle()
        {
            string mleaderStyleName = string.Empty;
            // The current style id is read before the transaction starts; if it does not open as
            // an MLeaderStyle, the result stays empty.
            ObjectId mleaderStyleId = DataProvider.Db.MLeaderstyle;

            using (Transaction tr = DataProvider.Transaction)
            {
                // 获取当前多重引线样式
                MLeaderStyle mleaderStyle =
                    tr.GetObject(mleaderStyleId, OpenMode.ForRead) as MLeaderStyle;
                if (mleaderStyle != null)
                {
                    mleaderStyleName = mleaderStyle.Name;
                }

                tr.Commit();
            }

            return mleaderStyleName;
        }

        public static string GetCurrentMTextStyle()
        {
            string textStyleName = string.Empty;
            // Uses the current text style id and returns an empty string if it does not open as a
            // TextStyleTableRecord.
            ObjectId textStyleId = DataProvider.Db.Textstyle;

            using (Transaction tr = DataProvider.Transaction)
            {
                // 获取当前文字样式
                TextStyleTableRecord textStyleTableRecord =
                    tr.GetObject(textStyleId, OpenMode.ForRead) as TextStyleTableRecord;
                if (textStyleTableRecord != null)
                {
                    textStyleName = textStyleTableRecord.Name;
                }

                tr.Commit();
            }

            return textStyleName;
        }
    }
}
