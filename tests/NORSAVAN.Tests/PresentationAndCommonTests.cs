using System;
using System.IO;
using System.Linq;
using System.Text;
using NORSAVAN.Common.Extensions;
using NORSAVAN.Common.IO.Directory;
using NORSAVAN.Common.IO.File;
using NORSAVAN.Presentation.ViewModels.Validation;
using Xunit;

namespace NORSAVAN.Tests
{
    public class PresentationAndCommonTests
    {
        private sealed class NameViewModel : ValidationSupportableViewModel
        {
            private string _name;
            public int ErrorsSeenByHandlers;

            public NameViewModel()
            {
                AddValidationFor(() => Name)
                    .When(() => string.IsNullOrEmpty(Name), () => "empty")
                    .When(() => Name.ContainsInvalidCadChars(), () => "bad chars");
                PropertyChanged += (s, e) => ErrorsSeenByHandlers = HasErrors ? 1 : 0;
            }

            public string Name
            {
                get => _name;
                set => SetProperty(ref _name, value);
            }
        }

        [Fact]
        public void Validation_reports_the_first_failing_rule_and_clears_when_fixed()
        {
            var model = new NameViewModel { Name = "ok" };
            string[] validated = null;
            int changes = 0;
            model.Validated += (s, e) => validated = e.Errors;
            model.ErrorsChanged += (s, e) => changes++;

            model.Name = "a|b";
            Assert.True(model.HasErrors);
            Assert.Equal(1, model.ErrorsSeenByHandlers);
            Assert.Equal(new[] { "bad chars" }, model.GetErrors(nameof(NameViewModel.Name)).Cast<string>());

            model.Name = "";
            Assert.Equal(new[] { "empty" }, model.GetErrors(nameof(NameViewModel.Name)).Cast<string>());
            model.Validate();
            Assert.Equal(new[] { "empty" }, validated);

            model.Name = "layer";
            Assert.False(model.HasErrors);
            Assert.Empty(model.GetErrors(nameof(NameViewModel.Name)));
            Assert.Equal(3, changes);
        }

        [Fact]
        public void Invalid_name_characters_are_found()
        {
            Assert.True("a:b".ContainsInvalidChars());
            Assert.False("Профиль 1".ContainsInvalidChars());
            Assert.True("a=b".ContainsInvalidCadChars());
            Assert.True("a`b".ContainsInvalidCadChars());
            Assert.False("Слой-1 (a)".ContainsInvalidCadChars());
            Assert.False(((string)null).ContainsInvalidChars());
        }

        [Fact]
        public void File_and_directory_managers_save_copy_and_clear_under_lock()
        {
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            var root = Path.Combine(Path.GetTempPath(), "norsavan-files-" + Guid.NewGuid().ToString("N"));
            var files = new StringFileManager(new FileAccessLocker());
            var directories = new DirectoryManager(files);
            try
            {
                var path = Path.Combine(root, "a", "profile.txt");
                files.Save("Отметка", path);
                Assert.Equal("Отметка", files.Read(path));
                Assert.Equal(7, File.ReadAllBytes(path).Length);

                directories.Copy(root, root + "-copy");
                Assert.Equal("Отметка", files.Read(Path.Combine(root + "-copy", "a", "profile.txt")));
                Assert.Throws<DirectoryNotFoundException>(() => files.Read(Path.Combine(root, "missing", "x.txt"), 0));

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
