/*
 * Base for a disposable move session whose subclasses implement Preview at a point and Commit.
 */
using System;
using Autodesk.AutoCAD.Geometry;

namespace NORSAVAN.Library.CadUtils
{
    internal abstract class MoveSession : IDisposable
    {
        internal abstract void Preview(Point3d point, string firstName, string secondName, bool needsLeader);
        internal abstract void Commit();
        public abstract void Dispose();
    }
}
