/*
 * Shared base for a profile editor's content panel. It reads the available text and multileader
 * style names once, when constructed, and re-raises every property change of the derived view
 * model as Changed, which the window listens to for dirty and error state.
 */
using NORSAVAN.Common;
using NORSAVAN.Common.Extensions;
using NORSAVAN.Library.CadUtils;
using NORSAVAN.Presentation.ViewModels.Validation;
using System;
using System.Linq;

namespace NORSAVAN.Library.ViewModels.Common
{
    public abstract class ContentViewModelBase<TProfile> : ValidationSupportableViewModel, IContentViewModel<TProfile>
    {
        public abstract bool IsDirty { get; }
        public abstract void Init(TProfile profile);
        public abstract TProfile GetModel();
        public abstract string GetLayerName();

        protected ContentViewModelBase()
        {
            LabelTypes = StyleManager.GetTextStyles().Keys.ToArray();
            LeaderTypes = StyleManager.GetMLeaderStyles().Keys.ToArray();

            PropertyChanged += (s, e) => RaiseChanged();
        }

        public event EventHandler Changed;

        public string[] LabelTypes { get; }

        public string[] LeaderTypes { get; }

        public bool SupportsAnnotativeBlocks => true;

        /// <summary>
        /// Picks a number in order of preference: the parsed text if it passes valid, else previous
        /// if it is finite and passes valid, else fallback; e.g. text "abc" with previous 2.5 and
        /// valid x &gt; 0 gives 2.5, while a NaN previous gives fallback.
        /// </summary>
        protected static double RetainNumber(string text, double previous, double fallback, Func<double, bool> valid)
        {
            if (text.TryToDouble(out double x) && valid(x))
                return x;
            if (!(double.IsNaN(previous) || double.IsInfinity(previous)) && valid(previous))
                return previous;

            return fallback;
        }

        protected void RaiseChanged() => ActionsHelper.Raise(Changed, this);
    }
}
