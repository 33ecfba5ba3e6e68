/*
 * Connects the dimension content and profile list view models to the shared window base for
 * DimensionProfile settings and reports its view type as Dimension.
 */
using NORSAVAN.Library.Managers;
using NORSAVAN.Library.ViewModels.Common;
using NORSAVAN.Model;
using NORSAVAN.Model.Enums;

namespace NORSAVAN.Library.ViewModels.Dimension;

public class DimensionWindowViewModel : NorsaVanWindowViewModelBase<DimensionProfile>
{
    public DimensionWindowViewModel(DimensionContentViewModel content,
        ProfileListViewModel<DimensionProfile> profileList,
        SettingsManager settingsManager)
        : base(content, profileList, settingsManager)
    {
    }

    public override ViewTypeEnum ViewType => ViewTypeEnum.Dimension;
}
