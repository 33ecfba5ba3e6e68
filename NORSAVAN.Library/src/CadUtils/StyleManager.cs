/*
 * Reads style information from the drawing that DataProvider exposes. Text, dimension and
 * multileader styles come back as name-to-ObjectId dictionaries, and the current dimension,
 * multileader and text styles come back as names. Each method opens and disposes its own
 * transaction and only reads.
 */
using System.Collections.Generic;
using Teigha.DatabaseServices;
using Teigha.Geometry;

namespace NORSAVAN.Library.CadUtils
{
    public static class StyleManager
    {

        /// <summary>
        /// Text styles with an empty name are left out; a style table that cannot be read gives an
        /// empty dictionary.
        /// </summary>
        public static Dictionary<string, ObjectId> GetTextStyles()
        {
            var res = new Dictionary<string, ObjectId>();
            using (var tr = DataProvider.Transaction)
            {
                if (!(tr.GetObject(DataProvider.Db.TextStyleTableId, OpenMode.ForRead) is TextStyleTable st))
                {
                    return res;
                }

                foreach (var id in st)
                {
                    if (!(id.GetObject(OpenMode.ForRead) is TextStyleTableRecord str))
                    {
                        continue;
                    }

                    if (str.Name != string.Empty) { res.Add(str.Name, str.ObjectId); }
                }
                tr.Commit();
            }
            return res;
        }

        /// <summary>
        /// Every dimension style is included by its name; an unreadable table gives an empty
        /// dictionary.
        /// </summary>
        public static Dictionary<string, ObjectId> GetDimStyles()
        {
            var res = new Dictionary<string, ObjectId>();
            using (var tr = DataProvider.Transaction)
            {
                if (!(tr.GetObject(DataProvider.Db.DimStyleTableId, OpenMode.ForRead) is DimStyleTable ds))
                {
                    return res;
                }

                foreach (var id in ds)
                {
                    if (!(id.GetObject(OpenMode.ForRead) is DimStyleTableRecord dim))
                    {
                        continue;
                    }

                    res.Add(dim.Name, dim.ObjectId);
                }
                tr.Commit();
            }
            return res;
        }

        /// <summary>
        /// Casts directly, so an id that is not a dimension style record throws instead of
        /// returning an empty name.
        /// </summary>
        public static string GetCurrentDimStyle()
        {
            using (var tr = DataProvider.Transaction)
            {
                return ((DimStyleTableRecord)tr.GetObject(DataProvider.Db.Dimstyle, OpenMode.ForRead)).Name;
            }
        }

        /// <summary>
        /// Multileader styles live in a dictionary, not a symbol table, so its entries are walked
        /// and each value is opened as an MLeaderStyle; the dictionary key itself is not used.
        /// </summary>
        public static Dictionary<string, ObjectId> GetMLeaderStyles()
        {
            var res = new Dictionary<string, ObjectId>();
            using (var tr = DataProvider.Transaction)
            {
                if (!(tr.GetObject(DataProvider.Db.MLeaderStyleDictionaryId, OpenMode.ForRead) is DBDictionary st))
                {
                    return res;
                }

                foreach (var entry in st)
                {
                    if (!(tr.GetObject(entry.Value, OpenMode.ForRead) is MLeaderStyle str))
                    {
                        continue;
                    }

                    {
                        res.Add(str.Name, str.ObjectId);
                    }
                }
                tr.Commit();
            }
            return res;
        }

        /// <summary>
        /// Returns an empty string when the current multileader style id does not open as a style.
        /// </summary>
        public static string GetCurrentMLeaderStyle()
        {
            var styleName = string.Empty;
            var id = DataProvider.Db.MLeaderstyle;
            using (var tr = DataProvider.Transaction)
            {
                if (tr.GetObject(id, OpenMode.ForRead) is MLeaderStyle str) { styleName = str.Name; }
                tr.Commit();
            }
            return styleName;
        }

        /// <summary>
        /// Reads the database's current text style; returns an empty string if that id does not
        /// open as a text style record.
        /// </summary>
        public static string GetCurrentMTextStyle()
        {
            var styleName = string.Empty;
            var id = DataProvider.Db.Textstyle;
            using (var tr = DataProvider.Transaction)
            {
                if (tr.GetObject(id, OpenMode.ForRead) is TextStyleTableRecord str) { styleName = str.Name; }
                tr.Commit();
            }
            return styleName;
        }
    }
}
