/*
 * Passes the vertical content view model, the vertical profile list and the settings manager to
 * the shared window base, and reports the Vertical view type.
 */
using Autofac;
using NORSAVAN.Library.Managers;
using NORSAVAN.Library.ViewModels.Common;
using NORSAVAN.Model;
using NORSAVAN.Model.Enums;

namespace NORSAVAN.Library.ViewModels.Vertical;

public class VerticalWindowViewModel : NorsaVanWindowViewModelBase<VerticalProfile>
{
    public VerticalWindowViewModel
    (
        VerticalContentViewModel content,
        ProfileListViewModel<VerticalProfile> profileList,
        SettingsManager settingsManager
    ): base(content, profileList, settingsManager)
    {
    }

    public override ViewTypeEnum ViewType => ViewTypeEnum.Vertical;
}
