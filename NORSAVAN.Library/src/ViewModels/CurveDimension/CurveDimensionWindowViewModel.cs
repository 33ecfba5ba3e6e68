/*
 * Binds the curve dimension content panel to the shared profile window logic and supplies
 * ViewTypeEnum.CurveDimension as the view type that Init passes to the profile list.
 */
using NORSAVAN.Library.ViewModels.Common;
using NORSAVAN.Model;
using NORSAVAN.Model.Enums;
using NORSAVAN.Library.Managers;

namespace NORSAVAN.Library.ViewModels.CurveDimension
{
    public class CurveDimensionWindowViewModel : NorsaVanWindowViewModelBase<CurveDimensionProfile>
    {
        public CurveDimensionWindowViewModel(CurveDimensionContentViewModel content, ProfileListViewModel<CurveDimensionProfile> profileList, SettingsManager settingsManager) : base(content, profileList, settingsManager) {}

        public override ViewTypeEnum ViewType => ViewTypeEnum.CurveDimension;
    }
}
