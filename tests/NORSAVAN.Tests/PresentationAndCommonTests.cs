/*
 * Checks the string file manager and the directory manager in a temporary folder: save and read
 * back, copy a tree, fail on a missing folder, and clear without removing the root.
 */
using System;
using System.IO;
using System.Text;
using NORSAVAN.Common.IO.Directory;
using NORSAVAN.Common.IO.File;
using Xunit;

namespace NORSAVAN.Tests
{
    public class PresentationAndCommonTests
    {
        [Fact]
        public void File_and_directory_managers_save_copy_and_clear_under_lock()
        {
            // Seven Cyrillic letters must take seven bytes below, where UTF-8 would need fourteen,
            // so a single-byte code page from this provider has to be available.
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            var root = Path.Combine(Path.GetTempPath(), "norsavan-files-" + Guid.NewGuid().ToString("N"));
            var files = new StringFileManager(new FileAccessLocker());
            var directories = new DirectoryManager(files);
            try
            {
                var path = Path.Combine(root, "a", "profile.txt");
                // Save succeeds even though root/a does not exist yet.
                files.Save("Отметка", path);
                Assert.Equal("Отметка", files.Read(path));
                Assert.Equal(7, File.ReadAllBytes(path).Length);

                directories.Copy(root, root + "-copy");
                Assert.Equal("Отметка", files.Read(Path.Combine(root + "-copy", "a", "profile.txt")));
                // Reading under a missing folder throws DirectoryNotFoundException rather than
                // returning empty.
                Assert.Throws<DirectoryNotFoundException>(() => files.Read(Path.Combine(root, "missing", "x.txt"), 0));

                // Clear empties root but keeps the folder itself.
                directories.Clear(root);
                Assert.True(directories.Exists(root));
                Assert.Empty(directories.EnumerateFiles(root, 5));
            }
            finally
            {
                Directory.Delete(root, true);
                if (Directory.Exists(root + "-copy")) Directory.Delete(root + "-copy", true);
            }
        }
    }
}
