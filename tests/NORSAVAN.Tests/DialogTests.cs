/*
 * Checks the settings dialogs' view models and their profile storage without opening any window.
 * xUnit makes a new instance for each test, so each test gets its own config folder, and Dispose
 * restores the variable and deletes the folder. View models come from AutofacConfig.Resolve and
 * are started with Init. Their profile model is turned into LISP text through NanoProfileBuffer
 * and Buffers, and the assertions search that text for settings. The tests cover each dialog's
 * setting, dirty tracking, the buffer round trip, the profile lifecycle on disk, and validation
 * that disables the save commands.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using NanoCad.HostRunner;
using NORSAVAN.Library.Autofac;
using NORSAVAN.Library.LispFunctions;
using NORSAVAN.Library.Nano25;
using NORSAVAN.Library.ViewModels.Point;
using NORSAVAN.Model;
using Teigha.DatabaseServices;
using Xunit;

namespace NORSAVAN.Tests
{
    /// <summary>
    /// What the settings dialogs return, behind their windows (WPF cannot open one here).
    /// </summary>
    public sealed class DialogTests : IDisposable
    {
        /// <summary>
        /// A new GUID per instance keeps each test's folder apart from the others and from earlier
        /// runs.
        /// </summary>
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "norsavan-profiles-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// The variable's value before the test, which Dispose puts back. If it was null, setting
        /// it to null removes the variable again.
        /// </summary>
        private readonly string _config = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");

        public DialogTests()
        {
            // Profiles and settings live under the user's application data: here, a temporary folder.
            Directory.CreateDirectory(_folder);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _folder);
            // Only the side effect of constructing a Cad is used: the plug-in assembly is loaded
            // into a new host.
            new Cad();
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _config);
            // Deletes recursively, taking any profile files a test saved with it.
            Directory.Delete(_folder, true);
        }

        /// <summary>
        /// Prints a profile as LISP sees it after NanoProfileBuffer and Buffers convert it, so
        /// tests can look for a ("name" value) pair in the text.
        /// </summary>
        private static string Lisp(object profile) => Printer.Print(Buffers.ToLisp(NanoProfileBuffer.FromProfile(profile)));

        [Theory]
        [InlineData("Altitude.AltitudeWindowViewModel", "ElevationToleranceFrom", "-0.05")]
        [InlineData("CurveDimension.CurveDimensionWindowViewModel", "DimensionToleranceFrom", "-0.05")]
        [InlineData("Dimension.DimensionWindowViewModel", "DimensionToleranceFrom", "-0.05")]
        [InlineData("Line.LineWindowViewModel", "PlanTolerance", "0.05")]
        [InlineData("Point.PointWindowViewModel", "PlanTolerance", "0.05")]
        [InlineData("Vertical.VerticalWindowViewModel", "TopTolerance", "0.05")]
        public void Each_dialog_returns_the_chosen_setting_in_its_profile_list(string windowType, string setting, string value)
        {
            // The window type is only known as a string, so it is looked up by name under the
            // ViewModels namespace and Resolve<T> is made generic by reflection. The dynamic
            // result then reaches Init and Content.
            var type = typeof(PointWindowViewModel).Assembly.GetType("NORSAVAN.Library.ViewModels." + windowType);
            dynamic window = typeof(AutofacConfig).GetMethod(nameof(AutofacConfig.Resolve)).MakeGenericMethod(type).Invoke(null, null);
            window.Init();
            object content = window.Content;
            var property = content.GetType().GetProperty(setting);
            // String properties get the text as it is, and others get a double parsed with the
            // invariant culture, so "-0.05" does not depend on the machine's decimal separator.
            // Either way, the expected pair has the value unquoted.
            property.SetValue(content, property.PropertyType == typeof(string) ? value : (object)double.Parse(value, System.Globalization.CultureInfo.InvariantCulture));
            Assert.Contains("(\"" + setting + "\" " + value + ")", Lisp(window.Content.GetModel()));
        }

        [Theory]
        [InlineData("Dimension.DimensionWindowViewModel")]
        [InlineData("CurveDimension.CurveDimensionWindowViewModel")]
        public void A_loaded_profile_is_unchanged_when_its_hidden_label_keeps_a_prefix(string windowType)
        {
            var type = typeof(PointWindowViewModel).Assembly.GetType("NORSAVAN.Library.ViewModels." + windowType);
            dynamic window = typeof(AutofacConfig).GetMethod(nameof(AutofacConfig.Resolve)).MakeGenericMethod(type).Invoke(null, null);
            window.Init();
            dynamic content = window.Content;
            dynamic profile = content.GetModel();
            // With ShowDesignDimension at 0 the prefix is hidden, and loading a profile whose
            // hidden prefix is "ab" must leave the content not dirty.
            profile.ShowDesignDimension = 0;
            profile.DesignDimensionPrefix = "ab";
            content.Init(profile);
            Assert.False(content.IsDirty);
        }

        [Fact]
        public void Actual_dimension_dialog_state_goes_through_the_lisp_buffer_unchanged()
        {
            // The dialog's view model refreshes WPF commands, so only its buffer runs here.
            var state = "((\"Version\" 1) (\"Current\" \"Base\") (\"Profiles\" ((\"Base\" ((\"DimensionToleranceFrom\" \"-0.05\") (\"Flag\" T) (\"Height\" 2.5) (\"Count\" 3))))))";
            // The state is put into a one-item ResultBuffer, read into a tree and written back.
            // The printed result must match the input text exactly, including T, the real 2.5 and
            // the integer 3.
            var arguments = new ResultBuffer();
            Buffers.Add(arguments, Reader.ReadAll(state).Single());
            var tree = DimensionActualBuffer.Read(arguments);
            Assert.Equal(state, Printer.Print(Buffers.ToLisp(DimensionActualBuffer.Write(tree))));
            // A buffer holding a lone text value is not a state tree and throws ArgumentException.
            Assert.Throws<ArgumentException>(() => DimensionActualBuffer.Read(new ResultBuffer(new TypedValue((int)LispDataType.Text, "x"))));
        }

        [Fact]
        public void Profiles_are_created_saved_renamed_deleted_restored_and_the_current_one_remembered()
        {
            var window = AutofacConfig.Resolve<PointWindowViewModel>();
            window.Init();
            var list = window.ProfileList;
            // Point profiles are files under the temporary config folder, each named after its
            // profile. The Cyrillic names exercise non-ASCII file names.
            var profiles = Path.Combine(_folder, "GarvoLio", "GarvoLio Deviations", "Point", "Profiles");

            list.CreateProfileCommand.Execute(null);
            list.ProfileName = "Мой";
            ((PointContentViewModel)window.Content).PlanTolerance = "0.07";
            list.SaveNewProfileCommand.Execute(null);
            Assert.Equal("Мой", list.SelectedProfile.Name);
            Assert.Contains(Directory.GetFiles(profiles), f => Path.GetFileNameWithoutExtension(f) == "Мой");

            // Editing the selected profile and saving it under a new name renames it, so the old
            // file is gone.
            list.EditProfileCommand.Execute(list.SelectedProfile);
            list.ProfileName = "Второй";
            list.SaveNewProfileCommand.Execute(null);
            Assert.DoesNotContain(Directory.GetFiles(profiles), f => Path.GetFileNameWithoutExtension(f) == "Мой");

            var second = list.SelectedProfile;
            // Deleting and then restoring the same profile keeps it selectable, and the first
            // profile in the list cannot be deleted.
            list.DeleteProfileCommand.Execute(second);
            list.RestoreProfileCommand.Execute(second);
            Assert.False(list.DeleteProfileCommand.CanExecute(list.Profiles[0]));
            // Clean closes out the window. A newly resolved one must reopen with the last selected
            // profile and its saved tolerance of 0.07.
            window.Clean();

            var reopened = AutofacConfig.Resolve<PointWindowViewModel>();
            reopened.Init();
            Assert.Equal("Второй", reopened.ProfileList.SelectedProfile.Name);
            Assert.Contains("(\"PlanTolerance\" 0.07)", Lisp(reopened.Content.GetModel()));

            // Deleting the current profile leaves no file for it once the window is cleaned.
            reopened.ProfileList.DeleteProfileCommand.Execute(reopened.ProfileList.SelectedProfile);
            reopened.Clean();
            Assert.DoesNotContain(Directory.GetFiles(profiles), f => Path.GetFileNameWithoutExtension(f) == "Второй");
        }

        [Fact]
        public void A_bad_value_blocks_saving_until_it_is_fixed()
        {
            var window = AutofacConfig.Resolve<PointWindowViewModel>();
            window.Init();
            var content = (PointContentViewModel)window.Content;
            // Text that is not a number puts an error on PlanTolerance, which disables both saving
            // changes and creating profiles. A valid value clears the error and enables saving
            // again.
            content.PlanTolerance = "abc";
            Assert.True(window.HasErrors);
            Assert.False(window.ProfileList.SaveChangesCommand.CanExecute(null));
            Assert.False(window.ProfileList.CreateProfileCommand.CanExecute(null));
            Assert.Equal(new[] { "Невозможно привести к числу" }, content.GetErrors(nameof(content.PlanTolerance)).Cast<string>());

            content.PlanTolerance = "0.03";
            Assert.False(window.HasErrors);
            Assert.True(window.ProfileList.SaveChangesCommand.CanExecute(null));
        }
    }
}
