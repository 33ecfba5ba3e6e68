/*
 * Base for a profile editor window that ties a content panel to a profile list. The constructor
 * hands the content to the list and seeds the canvas colours and grid border from display
 * settings. Init subscribes to both sides and loads the list for the window's ViewType; Clean
 * unsubscribes, deletes the list's profiles and saves the selected profile name to settings.
 * Content edits push dirty and error state into the list, and selecting a profile reloads the
 * content from it.
 */
using NORSAVAN.Common.Media;
using NORSAVAN.Library.CadUtils;
using NORSAVAN.Library.Managers;
using NORSAVAN.Model.Enums;
using NORSAVAN.Presentation.ViewModels.Validation;
using System;

namespace NORSAVAN.Library.ViewModels.Common
{
    public abstract class NorsaVanWindowViewModelBase<TProfile> : ValidationSupportableViewModel where TProfile : class, new()
    {
        private readonly SettingsManager _settingsManager;
        protected NorsaVanWindowViewModelBase(
            IContentViewModel<TProfile> content,
            ProfileListViewModel<TProfile> profileList,
            SettingsManager settingsManager)
        {
            _settingsManager = settingsManager;
            var displayUtils = new DisplayUtils();
            Content = content;
            ProfileList = profileList;
            ProfileList.Content = Content;
            CanvasBackgroundColor = displayUtils.Color;
            CanvasBorderColor = new RGBColor(90, 90, 120) { Opacity = 15 };
            IsCanvasBorderVisible = displayUtils.IsEnableGrid;
        }
        public abstract ViewTypeEnum ViewType { get; }
        public IContentViewModel<TProfile> Content { get; }
        public ProfileListViewModel<TProfile> ProfileList { get; }
        /// <summary>
        /// Content errors count as window errors, so the ContentHasErrors flag set on the list
        /// reflects both.
        /// </summary>
        public override bool HasErrors => base.HasErrors || Content.HasErrors;
        private RGBColor _canvasBackgroundColor;
        public RGBColor CanvasBackgroundColor { get => _canvasBackgroundColor; set => SetProperty(ref _canvasBackgroundColor, value); }
        private RGBColor _canvasBorderColor;
        public RGBColor CanvasBorderColor { get => _canvasBorderColor; set => SetProperty(ref _canvasBorderColor, value); }
        private bool _isCanvasBorderVisible = true;
        public bool IsCanvasBorderVisible { get => _isCanvasBorderVisible; set => SetProperty(ref _isCanvasBorderVisible, value); }

        public void Init()
        {
            // Handlers are attached before ProfileList.Init, so any selection change raised while
            // loading already reaches Content.
            Content.Changed += Content_OnChanged;
            ProfileList.SelectedProfileChanged += ProfileList_OnSelectedProfileChanged;
            ProfileList.Init(ViewType);
        }

        /// <summary>
        /// Meant to run after Init. The saved name is read after DeleteProfiles, so it is whatever
        /// SelectedProfile holds at that point, or null if nothing is selected.
        /// </summary>
        public void Clean()
        {
            Content.Changed -= Content_OnChanged;
            ProfileList.SelectedProfileChanged -= ProfileList_OnSelectedProfileChanged;
            ProfileList.DeleteProfiles();
            var settings = _settingsManager.Read();
            settings.CurrentProfile = ProfileList.SelectedProfile?.Name;
            _settingsManager.Save(settings);
        }

        public override void Validate()
        {
            base.Validate();
            Content.Validate();
        }

        private void Content_OnChanged(object sender, EventArgs e)
        {
            ProfileList.IsDirty = Content.IsDirty;
            ProfileList.ContentHasErrors = HasErrors;
        }

        /// <summary>
        /// Assumes SelectedProfile is non-null whenever this event fires.
        /// </summary>
        private void ProfileList_OnSelectedProfileChanged(object sender, EventArgs e)
        {
            Content.Init(ProfileList.SelectedProfile.Model);
        }
    }
}
