/*
 * Specializes the shared profile window view model for altitude profiles: it forwards its content,
 * profile list and settings manager to the base class and reports the Altitude view type.
 */
using NORSAVAN.Library.ViewModels.Common;
using NORSAVAN.Model;
using NORSAVAN.Model.Enums;

namespace NORSAVAN.Library.ViewModels.Altitude
{
    public class AltitudeWindowViewModel : NorsaVanWindowViewModelBase<AltitudeProfile>
    {
        #region Constructor

        public AltitudeWindowViewModel(AltitudeContentViewModel content, ProfileListViewModel<AltitudeProfile> profileList, NORSAVAN.Library.Managers.SettingsManager settingsManager)
            : base(content, profileList, settingsManager)
        {
        }

        #endregion


        #region Properties

        /// <inheritdoc />
        public override ViewTypeEnum ViewType => ViewTypeEnum.Altitude;

        #endregion
    }
}
