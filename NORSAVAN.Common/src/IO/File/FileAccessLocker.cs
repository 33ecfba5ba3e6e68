using System;
using System.Collections.Concurrent;
using System.Threading;

namespace NORSAVAN.Common.IO.File
{
    /// <summary>
    /// Keeps one recursive write lock per path string, so paths that differ only in case or form
    /// get separate locks.
    /// </summary>
    public class FileAccessLocker : IFileAccessLocker
    {
    	private ConcurrentDictionary<string, FileAccessLocker.Locker> dictionary = new ConcurrentDictionary<string, Locker>();
		public IDisposable Lock(string filePath)
		{
			while (true)
			{
				// Two callers may both try to add, but GetOrAdd keeps only one entry, so both end up
				// with the same locker.
				Locker locker = dictionary.GetOrAdd(filePath, _ => new Locker());

				// Blocks until this thread holds the write lock. The returned object releases it on
				// Dispose. If DeleteLock removed the entry meanwhile, release it and try again.
				locker.Acquire();
				if (dictionary.TryGetValue(filePath, out Locker current) && current == locker)
				{
					return locker;
				}
				locker.Dispose();
			}
		}

		public bool IsLocked(string filePath)
		{
			dictionary.TryGetValue(filePath, out Locker locker);
			return locker?.IsLocked ?? false;
		}
		
		public void DeleteLock(string filePath)
		{
			if (dictionary.TryGetValue(filePath, out Locker locker))
			{
				// Removal waits for any current holder, but a thread already holding this locker
				// keeps using the removed instance.
				using (locker.Acquire())
				{
					if (dictionary.TryGetValue(filePath, out Locker current) && current == locker)
					{
						dictionary.TryRemove(filePath, out Locker _);
					}
				}
			}
		}

		private class Locker : IDisposable
		{
			/// <summary>
			/// Recursion support lets a thread that holds the lock take it again, as Move does when
			/// it calls Delete.
			/// </summary>
			private readonly ReaderWriterLockSlim _locker = new ReaderWriterLockSlim(LockRecursionPolicy.SupportsRecursion);
			private bool _isLocked;

			public Locker Acquire()
			{
				_locker.EnterWriteLock();
				_isLocked = true;
				return this;
			}

			/// <summary>
			/// Shows whether any holder is inside the lock, not which thread holds it.
			/// </summary>
			public bool IsLocked => _isLocked;

            public void Dispose()
			{

				_locker.ExitWriteLock();
				_isLocked = false;
			}
		}
	}
}
