/*
 * Reads and writes whole files as text in code page 1251; locking and retries come from the base
 * class.
 */
using System.IO;
using System.Text;

namespace NORSAVAN.Common.IO.File
{
    public class StringFileManager : FileManagerBase<string>
	{
		/// <summary>
		/// Reading and writing share this encoding, so saved text reads back unchanged where the
		/// code page can represent it.
		/// </summary>
		private readonly Encoding _encoding = Encoding.GetEncoding(1251);

		public StringFileManager(IFileAccessLocker locker) : base(locker)
		{
		}

		protected override string ReadInternal(string filePath)
		{
			return System.IO.File.ReadAllText(filePath, _encoding);
        }

		protected override void SaveInternal(string obj, string filePath)
        {            
            System.IO.File.WriteAllText(filePath, obj, _encoding);			
        }
    }

}
