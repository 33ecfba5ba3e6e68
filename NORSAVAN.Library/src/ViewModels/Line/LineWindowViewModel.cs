/*
 * Ties the line content view model, the list of line profiles and the settings manager into the
 * shared window base, and reports the Line view type for this window.
 */
using NORSAVAN.Library.Managers;
using NORSAVAN.Library.ViewModels.Common;
using NORSAVAN.Model;
using NORSAVAN.Model.Enums;

namespace NORSAVAN.Library.ViewModels.Line;

/// <summary>
/// Представляет модель основного окна для работы с объектом <c>NorsaVanLine</c>.
/// </summary>
public class LineWindowViewModel : NorsaVanWindowViewModelBase<LineProfile>
{
    public LineWindowViewModel
    (
        LineContentViewModel content,
        ProfileListViewModel<LineProfile> profileList,
        SettingsManager settingsManager
    ): base(content, profileList, settingsManager)
    {
    }

    public override ViewTypeEnum ViewType => ViewTypeEnum.Line;
}
