/*
 * Declares file operations on content of type T. Each takes an optional retry count that overrides
 * the implementation's default, except Exists and IsLocked.
 */
using System;

namespace NORSAVAN.Common.IO.File
{
    public interface IFileManager<T>
    {
        T Read(string filePath, int? numberRetries = null);

        void Save(T obj, string filePath, int? numberRetries = null);

        void Delete(string filePath, int? numberRetries = null);

        void Copy(string sourceFilePath, string destFilePath, bool overwrite = true, int? numberRetries = null);

        void Move(string sourceFilePath, string destFilePath, bool overwrite = true, int? numberRetries = null);

        DateTime GetLastWriteTime(string filePath, int? numberRetries = null); 

        bool Exists(string filePath);
		
        /// <summary>
        /// Reports whether a lock on the path is currently taken.
        /// </summary>
        bool IsLocked(string filePath);
    }
}
