/*
 * Converts parameter sets between a nested list form and a string-keyed dictionary. In the list
 * form, each entry is a two-item list of a string key and a value. Nested lists are deep-copied
 * both ways, so edits never reach the source. DimensionActualProfile holds one named parameter set
 * and a deleted flag. DimensionActualOption edits one parameter as text: TryValue parses it by
 * Kind, validation reports the same rule, and each text change revalidates and calls the owner's
 * change callback.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows.Input;
using NORSAVAN.Common.Media;
using NORSAVAN.Presentation.Commands;
using NORSAVAN.Presentation.ViewModels;
using NORSAVAN.Presentation.ViewModels.Validation;

namespace NORSAVAN.Library.ViewModels.Dimension
{
    public static class DimensionActualData
    {
        /// <summary>
        /// A null tree gives an empty dictionary, and any item that is not a two-item list with a
        /// string first element throws. When a key repeats, the first value is kept, e.g.
        /// [["a",1],["a",2]] yields a=1.
        /// </summary>
        public static Dictionary<string, object> Pairs(object tree)
        {
            var dict = new Dictionary<string, object>(StringComparer.Ordinal);
            if (tree == null) return dict;
            if (!(tree is List<object> list)) throw new ArgumentException("InvalidProfilePairs");
            foreach (var item in list)
            {
                if (!(item is List<object> pair) || pair.Count != 2 || !(pair[0] is string key))
                    throw new ArgumentException("InvalidProfilePair");
                if (!dict.ContainsKey(key)) dict.Add(key, Clone(pair[1]));
            }
            return dict;
        }

        public static List<object> Tree(IEnumerable<System.Collections.Generic.KeyValuePair<string, object>> pairs)
        {
            return pairs.Select(p => (object)new List<object> { p.Key, Clone(p.Value) }).ToList();
        }

        /// <summary>
        /// Only List&lt;object&gt; values are rebuilt, recursively; any other value is returned as
        /// the same reference.
        /// </summary>
        public static object Clone(object value)
        {
            if (!(value is List<object> list)) return value;
            return list.Select(Clone).ToList();
        }

        public static object Get(Dictionary<string, object> pairs, string key)
        {
            return pairs.TryGetValue(key, out var value) ? value : null;
        }

        /// <summary>
        /// A name passes when it is 1 to 64 characters long, has no leading or trailing whitespace
        /// and contains no control characters, so " A" fails.
        /// </summary>
        public static bool NameValid(string name)
        {
            return !string.IsNullOrEmpty(name) && name.Length <= 64 && name == name.Trim() && name.All(c => !char.IsControl(c));
        }
    }

    public sealed class DimensionActualProfile : ViewModelBase
    {
        private string _key;
        private bool _deleted;

        public DimensionActualProfile(string key, Dictionary<string, object> parameters)
        {
            _key = key;
            Parameters = parameters;
        }

        public string Key => _key;
        /// <summary>
        /// Matches "Default" in any letter case, and Name then shows a fixed label instead of the
        /// key.
        /// </summary>
        public bool IsDefault => string.Equals(Key, "Default", StringComparison.OrdinalIgnoreCase);
        public string Name => IsDefault ? "По умолчанию" : Key;
        public bool IsDeleted { get => _deleted; set => SetProperty(ref _deleted, value); }
        public Dictionary<string, object> Parameters { get; set; }

        public void Rename(string key)
        {
            _key = key;
            OnPropertyChanged("Name");
            OnPropertyChanged("IsDefault");
        }
    }

    public sealed class DimensionActualOption : ValidationSupportableViewModel
    {
        private readonly Action _changed;
        private readonly Func<int, RGBColor> _preview;
        private readonly Func<int, RGBColor, Tuple<int, RGBColor>> _pick;
        private string _text = "";

        public DimensionActualOption(string key, string label, string kind, string fallback, Action changed,
            Func<int, RGBColor> preview, Func<int, RGBColor, Tuple<int, RGBColor>> pick)
        {
            Key = key;
            Label = label;
            Kind = kind;
            DefaultText = fallback;
            _changed = changed;
            _preview = preview;
            _pick = pick;
            SelectColorCommand = new RelayCommand(_ => Pick());
            // The message is chosen by the same three cases as TryValue, so each error text
            // matches the rule that failed.
            AddValidationFor(() => Text)
                .When(() => !TryValue(out _),
                    () => Kind == "Color" ? "Нужен целый индекс ACI от 0 до 256"
                        : Key == "DimensionToleranceFrom" ? "Нужно конечное число не больше нуля"
                        : "Нужно конечное число не меньше нуля");
        }

        public string Key { get; }
        public string Label { get; }
        public string Kind { get; }
        public string DefaultText { get; }
        public ICommand SelectColorCommand { get; }

        public string Text
        {
            get => _text;
            set
            {
                if (SetProperty(ref _text, value ?? ""))
                {
                    RefreshOption();
                }
            }
        }

        /// <summary>
        /// When Text is not a valid index, this falls back to the index parsed from DefaultText, so
        /// a non-integer DefaultText throws here.
        /// </summary>
        public RGBColor Color
        {
            get
            {
                int index;
                if (TryValue(out var value) && value is int i) index = i;
                else index = int.Parse(DefaultText, CultureInfo.InvariantCulture);
                return _preview(index);
            }
        }

        /// <summary>
        /// Text options always succeed. Numeric input accepts a comma as decimal separator ("1,5"
        /// gives 1.5) and rejects NaN and infinities. Color needs a whole number from 0 to 256
        /// ("7.0" gives 7, "7.5" fails). DimensionToleranceFrom must be at most zero and every
        /// other numeric option at least zero.
        /// </summary>
        public bool TryValue(out object value)
        {
            value = null;
            if (Kind == "Text")
            {
                value = Text;
                return true;
            }
            if (!double.TryParse(Text.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out var number) ||
                double.IsNaN(number) || double.IsInfinity(number)) return false;
            if (Kind == "Color")
            {
                if (number < 0 || number > 256 || number != Math.Truncate(number)) return false;
                value = (int)number;
                return true;
            }
            if (Key == "DimensionToleranceFrom" ? number > 0 : number < 0) return false;
            value = number;
            return true;
        }

        public object Export()
        {
            if (!TryValue(out var value)) throw new InvalidOperationException("InvalidDimensionOption:" + Key);
            return value;
        }

        /// <summary>
        /// A null value loads DefaultText; numbers are formatted with the invariant culture, so 0.5
        /// becomes "0.5" and parses back through TryValue.
        /// </summary>
        public void Load(object value)
        {
            Text = Convert.ToString(value ?? DefaultText, CultureInfo.InvariantCulture) ?? DefaultText;
        }

        /// <summary>
        /// Runs only when the text actually changed. The requery call makes command CanExecute
        /// states be re-read after the change.
        /// </summary>
        private void RefreshOption()
        {
            Validate();
            if (Kind == "Color") OnPropertyChanged("Color");
            _changed();
            System.Windows.Input.CommandManager.InvalidateRequerySuggested();
        }

        /// <summary>
        /// The picker gets the current index, or the default one, with its preview. A returned
        /// index outside 0 to 256 is ignored, and an accepted one goes through Text, so validation
        /// and the change callback run.
        /// </summary>
        private void Pick()
        {
            int current;
            current = TryValue(out var value) && value is int i ? i : int.Parse(DefaultText, CultureInfo.InvariantCulture);
            var picked = _pick(current, _preview(current));
            if (picked.Item1 >= 0 && picked.Item1 <= 256) Text = picked.Item1.ToString(CultureInfo.InvariantCulture);
        }
    }
}
