using System;

namespace NORSAVAN.Presentation.ViewModels.Validation
{
    /// <summary>
    /// Editor of one profile, hosted by a settings window.
    /// </summary>
    public interface IContentViewModel<TProfile> : IValidationSupportableViewModel
    {
        event EventHandler Changed;

        bool IsDirty { get; }

        void Init(TProfile profile);

        TProfile GetModel();

        string GetLayerName();
    }
}
