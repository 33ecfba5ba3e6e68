/*
 * Declares per-path locks that are held until the returned object is disposed.
 */
using System;

namespace NORSAVAN.Common.IO.File
{
    public interface IFileAccessLocker
    {
        IDisposable Lock(string filePath);

        bool IsLocked(string filePath);

        void DeleteLock(string filePath);
    }
}
