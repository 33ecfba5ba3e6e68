/*
 * Holds one profile entry in the list: name, model and the deletion flag raise change
 * notifications through SetProperty, while IsDefault is a plain property that starts from the
 * constructor value and may be reassigned when another entry is overwritten.
 */
using NORSAVAN.Presentation.ViewModels;

namespace NORSAVAN.Library.ViewModels.Common;

public class ProfileViewModel<TProfile>(string name, TProfile model, bool isDefault) : ViewModelBase
{
    private bool _isDeleted;
    private string _name = name;
    private TProfile _model = model;

    public string Name
    {
        get => _name;
        set => SetProperty(ref _name, value);
    }

    public TProfile Model
    {
        get => _model;
        set => SetProperty(ref _model, value);
    }

    public bool IsDeleted
    {
        get => _isDeleted;
        set => SetProperty(ref _isDeleted, value);
    }
    
    public bool IsDefault { get; set; } = isDefault;
}
