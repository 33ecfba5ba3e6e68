/*
 * Static shortcuts into whichever nanoCAD document is active at the moment of each access.
 */
using HostMgd.ApplicationServices;
using HostMgd.EditorInput;
using Teigha.DatabaseServices;

namespace NORSAVAN.Library.CadUtils
{
    public static class DataProvider
    {
        public static Document Document => HostMgd.ApplicationServices.Application.DocumentManager.MdiActiveDocument;
        public static Database Db => HostMgd.ApplicationServices.Application.DocumentManager.MdiActiveDocument.Database;
        public static Editor Editor => HostMgd.ApplicationServices.Application.DocumentManager.MdiActiveDocument.Editor;
        /// <summary>
        /// Every read starts a new transaction, so the caller owns it and must commit or dispose
        /// it.
        /// </summary>
        public static Transaction Transaction => HostMgd.ApplicationServices.Application.DocumentManager.MdiActiveDocument.Database.TransactionManager.StartTransaction();
    }
}
