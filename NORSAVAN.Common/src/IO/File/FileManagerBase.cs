/*
 * Base class for reading and writing one kind of file content, with a subclass supplying the
 * actual read and write. Each public operation except Exists and IsLocked holds a per-path lock
 * from the injected locker for its duration. Each filesystem call is retried, by default 5 times
 * with a 200 ms pause, and the last error is rethrown if every attempt fails. Read, Delete and
 * GetLastWriteTime require the parent folder to exist, while Save creates it.
 */
using System;
using System.IO;
using NORSAVAN.Common.Extensions;

namespace NORSAVAN.Common.IO.File
{
    public abstract class FileManagerBase<T> : IFileManager<T>
    {
    	protected readonly IFileAccessLocker _locker;		
		
		protected FileManagerBase(IFileAccessLocker locker)
		{
			_locker = locker;
		}

		protected abstract T ReadInternal(string filePath);
		protected abstract void SaveInternal(T obj, string filePath);

		/// <summary>
		/// A caller's numberRetries replaces this count for one call; Exists always uses this
		/// count.
		/// </summary>
		protected virtual int NumberOfRetries => 5;

		protected virtual TimeSpan DelayOnRetry => TimeSpan.FromMilliseconds(200);

		public T Read(string filePath, int? numberRetries = null)
		{
			ValidateDirectory(Path.GetDirectoryName(filePath));
			T obj = default;	
	        using (_locker.Lock(filePath))
	        {
                ActionsHelper.TryExecuteManyTimesWithTimeoutOrThrow(() => obj = ReadInternal(filePath),
	                numberRetries ?? NumberOfRetries,
	                DelayOnRetry,
	                true);
	        }
	        return obj;
		}

		public void Save(T obj, string filePath, int? numberRetries = null)
		{
			string directoryPath = Path.GetDirectoryName(filePath);
			// A bare file name gives an empty folder part, which is skipped, and the file then
			// goes to the current directory.
			if (!directoryPath.IsNullOrWhiteSpace() && !System.IO.Directory.Exists(directoryPath))
			{
				System.IO.Directory.CreateDirectory(directoryPath);
			}
			
			using (_locker.Lock(filePath))
			{
				ActionsHelper.TryExecuteManyTimesWithTimeoutOrThrow(() => SaveInternal(obj, filePath), 
				    numberRetries ?? NumberOfRetries, 
                    DelayOnRetry, 
					true);
			}
        }

		public void Delete(string filePath, int? numberRetries = null)
		{
			ValidateDirectory(Path.GetDirectoryName(filePath));
			using (_locker.Lock(filePath))
			{
				ActionsHelper.TryExecuteManyTimesWithTimeoutOrThrow(() => System.IO.File.Delete(filePath),
					numberRetries ?? NumberOfRetries,
                    DelayOnRetry,
					true);
            }
			// The lock is released before its entry is dropped, because DeleteLock waits to
			// acquire it; the next Lock on this path makes a fresh entry.
			_locker.DeleteLock(filePath);
        }
		

        public void Copy(string sourceFilePath, string destFilePath, bool overwrite = true, int? numberRetries = null)
        {
			// Both paths are locked in ordinal order, so copies running in opposite directions
			// take the locks in the same order.
			string firstPath = string.CompareOrdinal(sourceFilePath, destFilePath) <= 0 ? sourceFilePath : destFilePath;
			string secondPath = firstPath == sourceFilePath ? destFilePath : sourceFilePath;
			// With equal paths the same lock is taken twice, which the locker's recursive lock
			// allows on one thread.
			using (_locker.Lock(firstPath))
			using (_locker.Lock(secondPath))
			{
				ActionsHelper.TryExecuteManyTimesWithTimeoutOrThrow(() => System.IO.File.Copy(sourceFilePath, destFilePath, overwrite),
					numberRetries ?? NumberOfRetries,
                    DelayOnRetry,
					true);
			}          
        }

        public void Move(string sourceFilePath, string destFilePath, bool overwrite = true, int? numberRetries = null)
        {

	        // With overwrite false and an existing destination, File.Move fails on every attempt
	        // and the last error is thrown.
	        if (overwrite)
	        {
		        using (_locker.Lock(destFilePath)) //захватываем доступ
		        {
			        if (Exists(destFilePath))
			        {
				        // Delete locks the same path again on this thread, which the recursive
				        // lock permits, and drops the lock entry before the outer lock is
				        // released.
				        Delete(destFilePath, numberRetries);
			        }
		        }
	        }

			// The destination lock is already released here, so the two paths are never held at
			// once; the move locks only the source.
			using (_locker.Lock(sourceFilePath)) //захватываем доступ
			{
				ActionsHelper.TryExecuteManyTimesWithTimeoutOrThrow(() => System.IO.File.Move(sourceFilePath, destFilePath),
					numberRetries ?? NumberOfRetries,
                    DelayOnRetry,
					true);
			}
		}

		public DateTime GetLastWriteTime(string filePath, int? numberRetries = null)
		{
			ValidateDirectory(Path.GetDirectoryName(filePath));
			DateTime date = DateTime.MinValue;
			using (_locker.Lock(filePath))
			{
				ActionsHelper.TryExecuteManyTimesWithTimeoutOrThrow(() => date = System.IO.File.GetLastWriteTime(filePath),
					numberRetries ?? NumberOfRetries,
                    DelayOnRetry,
					true);

				return date;
			}			
		}

        public bool Exists(string filePath)
        {
            bool isExists = false;
            // No lock is taken, so this check can run while another thread holds the path.
            ActionsHelper.TryExecuteManyTimesWithTimeoutOrThrow(() => isExists = System.IO.File.Exists(filePath),
                NumberOfRetries,
                DelayOnRetry,
                true);
            return isExists;
        }

		public bool IsLocked(string filePath)
		{
			return _locker.IsLocked(filePath);
		}

		/// <summary>
		/// A null or blank folder path is accepted, so a bare file name passes.
		/// </summary>
		protected void ValidateDirectory(string directoryPath)
		{
			if (!directoryPath.IsNullOrWhiteSpace() && !System.IO.Directory.Exists(directoryPath))
			{
				throw new DirectoryNotFoundException();
			}
		}
	}
}
