/*
 * Declares directory operations: existence, creation, clearing, deletion, tree copy and
 * depth-limited listing.
 */
using System.Collections.Generic;

namespace NORSAVAN.Common.IO.Directory
{
    public interface IDirectoryManager
    {
		bool Exists(string directoryPath);

		void Create(string directoryPath);

		void CreateIfNotExists(string directoryPath);

		void Clear(string directoryPath);

		void Delete(string directoryPath);

		void Copy(string sourceDirectoryPath, string destDirectoryPath, bool overwrite = true);
		
		/// <summary>
		/// Depth is the number of subfolder levels below the folder that are also searched; 0 means
		/// the folder alone.
		/// </summary>
		IEnumerable<string> EnumerateFiles(string directory, int depth = 0, string searchPattern = "*");

		IEnumerable<string> EnumerateDirectories(string directory, int depth = 0);

	}
}
