/*
 * Combines the point content view model, the point profile list and the settings manager in the
 * shared window base, and identifies this window with the Point view type.
 */
using NORSAVAN.Library.Managers;
using NORSAVAN.Library.ViewModels.Common;
using NORSAVAN.Model;
using NORSAVAN.Model.Enums;

namespace NORSAVAN.Library.ViewModels.Point;

/// <summary>
/// Представляет модель основного окна для работы с объектом <c>BDDTvPoints</c>.
/// </summary>
public class PointWindowViewModel : NorsaVanWindowViewModelBase<PointProfile>
{
    public PointWindowViewModel
    (
        PointContentViewModel content,
        ProfileListViewModel<PointProfile> profileList,
        SettingsManager settingsManager
    ): base(content, profileList, settingsManager)
    {
    }

    public override ViewTypeEnum ViewType => ViewTypeEnum.Point;
}
