using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;

namespace NORSAVAN.Library.CadUtils
{
    /// <summary>
    /// Each access reads the currently active document again, so values can differ between calls if
    /// the user switches drawings.
    /// </summary>
    public static class DataProvider
    {
        public static Document Document => Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
        public static Database Db => Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.Database;
        public static Editor Editor => Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.Editor;
        /// <summary>
        /// Each read starts a new transaction; the caller owns it and must commit or dispose it.
        /// </summary>
        public static Transaction Transaction => Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.Database.TransactionManager.StartTransaction();
    }
}
