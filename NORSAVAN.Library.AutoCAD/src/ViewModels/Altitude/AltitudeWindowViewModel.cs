/*
 * Window view model for the altitude development view: passes its content view model, the
 * AltitudeProfile profile list and the settings manager unchanged to the shared base class and
 * reports ViewTypeEnum.AltitudeDevelopment as its view type.
 */
using NORSAVAN.Common.IO.Directory;
using NORSAVAN.Common.IO.File;
using NORSAVAN.Common.Serialization;
using NORSAVAN.Library.Managers;
using NORSAVAN.Library.ViewModels.Common;
using NORSAVAN.Model;
using NORSAVAN.Model.Enums;

namespace NORSAVAN.Library.ViewModels.Altitude
{
    public class AltitudeWindowViewModel : NorsaVanWindowViewModelBase<AltitudeProfile>
    {
        public AltitudeWindowViewModel(AltitudeContentViewModel content,
                                       ProfileListViewModel<AltitudeProfile> profileList,
                                       SettingsManager settingsManager) : base(content, profileList, settingsManager)
        {
        }
        
        public override ViewTypeEnum ViewType => ViewTypeEnum.AltitudeDevelopment;
    }
}
