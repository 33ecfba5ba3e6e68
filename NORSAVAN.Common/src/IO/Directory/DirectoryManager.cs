/*
 * Wraps directory operations so that each call is retried up to 15 times with a 300 ms pause, and
 * the last error is rethrown if every attempt fails. Copy recreates the source tree under the
 * destination and hands each file to the injected file manager, which takes its own per-file lock
 * and retries. Enumeration walks subfolders recursively to a chosen depth, and file enumeration
 * skips folders it may not read. Nested calls retry on their own, such as Create inside Copy, so
 * their retries multiply with the outer ones.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using NORSAVAN.Common.Extensions;
using NORSAVAN.Common.IO.File;

namespace NORSAVAN.Common.IO.Directory
{
    public class DirectoryManager : IDirectoryManager
    {
		private readonly IFileManager<string> _fileManager;
		private const int NumberOfRetries = 15;
		private readonly TimeSpan _delayOnRetry = TimeSpan.FromMilliseconds(300);

		public DirectoryManager(IFileManager<string> fileManager)
		{
			_fileManager = fileManager;
		}
		
		public bool Exists(string directoryPath)
		{
			bool result = false;
			// The value is stored from inside the lambda because the retry helper reports only
			// success, not the action's result.
			ActionsHelper.TryExecuteManyTimesWithTimeoutOrThrow(() => { result = global::System.IO.Directory.Exists(directoryPath); }, NumberOfRetries, _delayOnRetry, true);
			return result;
		}

		public void Create(string directoryPath)
		{
			ActionsHelper.TryExecuteManyTimesWithTimeoutOrThrow(() => { global::System.IO.Directory.CreateDirectory(directoryPath); }, NumberOfRetries, _delayOnRetry, true);
		}

		public void CreateIfNotExists(string directoryPath)
		{
			// Exists and Create are separate retried steps, so the folder may appear between them;
			// CreateDirectory does nothing for a folder that already exists.
			if (!Exists(directoryPath))
			{
				Create(directoryPath);
			}
		}

		public void Clear(string directoryPath)
		{
			ActionsHelper.TryExecuteManyTimesWithTimeoutOrThrow(() =>
			{
				DirectoryInfo sourceDirectory = new DirectoryInfo(directoryPath);
			    // Files go first, then each subfolder is deleted recursively, and the folder
			    // itself is kept. A retry lists the entries again, so entries already removed are
			    // not visited twice.
			    sourceDirectory.EnumerateFiles().ForEach(x => x.Delete());
			    sourceDirectory.EnumerateDirectories().ForEach(x => x.Delete(true));

			}, NumberOfRetries, _delayOnRetry, true);
		}


		public void Delete(string directoryPath)
		{
			// Directory.Delete without the recursive flag fails on a non-empty folder, so Clear
			// empties it first. The Exists check lets a repeated attempt succeed once an earlier
			// attempt has removed the folder.
			Clear(directoryPath);
			ActionsHelper.TryExecuteManyTimesWithTimeoutOrThrow(() => 
			{
				if (global::System.IO.Directory.Exists(directoryPath))
				{
					global::System.IO.Directory.Delete(directoryPath);
				}
			}, NumberOfRetries, _delayOnRetry, true);
		}

		public void Copy(string sourceDirectoryPath, string destDirectoryPath, bool overwrite = true)
		{
			ActionsHelper.TryExecuteManyTimesWithTimeoutOrThrow(() =>
			{
			    global::System.IO.Directory.GetDirectories(sourceDirectoryPath, "*", SearchOption.AllDirectories).ForEach(x =>
			    {
			        // Destination paths come from text replacement: for source C:\a and
			        // destination D:\b, C:\a\x\y becomes D:\b\x\y.
			        string path = x.Replace(sourceDirectoryPath, destDirectoryPath);
			        Create(path);
		    });
			    // Subfolders are created before any file is copied, so every file copy finds its
			    // target folder.
			    global::System.IO.Directory.GetFiles(sourceDirectoryPath, "*.*", SearchOption.AllDirectories).ForEach(x =>
			    {
			        string destPath = x.Replace(sourceDirectoryPath, destDirectoryPath);
			        _fileManager.Copy(x, destPath);
		    });
			}, NumberOfRetries, _delayOnRetry, true);
		}

		/// <summary>
		/// Depth 0 lists only the folder's own files, depth 1 adds those of its direct subfolders,
		/// and so on. A missing folder gives an empty sequence instead of an error.
		/// </summary>
		public IEnumerable<string> EnumerateFiles(string directory, int depth = 0, string searchPattern = "*")
		{
            IEnumerable<string> files = Enumerable.Empty<string>();
	        if (!Exists(directory))
	        {
	            return files;
	        } 

            ActionsHelper.TryExecuteManyTimesWithTimeoutOrThrow(() =>
            {
	            // The list is built in full here, so the returned sequence is not lazy and later
	            // changes on disk are not seen.
	            files = GetFiles(directory, depth, searchPattern);	            
	        }, NumberOfRetries, _delayOnRetry, true);
		    return files;
        }

		public IEnumerable<string> EnumerateDirectories(string directory, int depth = 0)
		{
			// No existence check is made first, so for a missing folder the listing error is
			// retried and then thrown.
			IEnumerable<string> directories = Enumerable.Empty<string>();

            ActionsHelper.TryExecuteManyTimesWithTimeoutOrThrow(() =>
            {
	            directories = GetDirectories(directory, depth);	            
			
	        }, NumberOfRetries, _delayOnRetry, true);
			return directories;
		}
		
		/// <summary>
		/// Files of subfolders come before the folder's own files. A subfolder that denies access
		/// is skipped, and a folder whose own files deny access adds nothing but keeps what its
		/// subfolders gave.
		/// </summary>
		private IEnumerable<string> GetFiles(string root, int depth, string searchPattern)
		{
			List<string> result = new List<string>();
            IEnumerable<string> dirs = global::System.IO.Directory.EnumerateDirectories(root);
            foreach (string dir in dirs)
            {
                if (depth > 0)
                {
	                try
	                {
		                result.AddRange(GetFiles(dir, depth - 1, searchPattern));
	                }
	                catch (UnauthorizedAccessException)
	                {
		                continue;
	                }	                
                }
            }

            try
            {
	            result.AddRange(global::System.IO.Directory.EnumerateFiles(root, searchPattern));
            }
            catch (UnauthorizedAccessException)
            {
	            return result;
            }			

            return result;
        }

		/// <summary>
		/// Each subfolder is listed before its descendants, so the order is depth-first pre-order,
		/// and depth 0 gives only direct subfolders. Access errors are not caught here and reach
		/// the retry in EnumerateDirectories.
		/// </summary>
		private IEnumerable<string> GetDirectories(string root, int depth)
		{
			List<string> result = new List<string>();
			IEnumerable<string> subDirs = global::System.IO.Directory.EnumerateDirectories(root);
			foreach (string sDir in subDirs)
			{
                result.Add(sDir);
                if (depth > 0)
				{
					result.AddRange(GetDirectories(sDir, depth - 1));
				}				
			}

			return result;
		}
	}
}
