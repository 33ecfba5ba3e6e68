using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Linq.Expressions;

namespace NORSAVAN.Presentation.ViewModels.Validation
{
    /// <summary>
    /// View model whose properties carry validation rules. A change of a property re-checks it
    /// (an empty name re-checks all) before other PropertyChanged handlers run; each property
    /// keeps the message of its first failing rule.
    /// </summary>
    public abstract class ValidationSupportableViewModel : ViewModelBase, IValidationSupportableViewModel
    {
        private readonly Dictionary<string, PropertyValidation> _validations = new Dictionary<string, PropertyValidation>();
        private readonly Dictionary<string, string> _errors = new Dictionary<string, string>();

        protected ValidationSupportableViewModel()
        {
            PropertyChanged += (s, e) =>
            {
                if (string.IsNullOrEmpty(e.PropertyName))
                {
                    CheckAll();
                }
                else if (_validations.ContainsKey(e.PropertyName))
                {
                    // Names without rules are ignored. A rule added after a change takes effect
                    // only at the next change of that property or at Validate.
                    Check(e.PropertyName);
                }
            };
        }

        public event EventHandler<DataErrorsChangedEventArgs> ErrorsChanged;

        public event EventHandler<ValidationEventArgs> Validated;

        public virtual bool HasErrors => _errors.Count > 0;

        public IEnumerable GetErrors(string propertyName)
        {
            if (string.IsNullOrEmpty(propertyName))
            {
                // A copy is returned, so later checks do not alter what the caller holds.
                return _errors.Values.ToArray();
            }

            // This never returns null: a property with no error gives an empty sequence.
            return _errors.TryGetValue(propertyName, out var error) ? new[] { error } : Array.Empty<string>();
        }

        public virtual void Validate()
        {
            CheckAll();
            // Validated fires on every call, even when no error changed, and carries a snapshot of
            // all current messages.
            Validated?.Invoke(this, new ValidationEventArgs(_errors.Values.ToArray()));
        }

        public PropertyValidation AddValidationFor(string propertyName)
        {
            if (!_validations.TryGetValue(propertyName, out var validation))
            {
                validation = new PropertyValidation(propertyName);
                // Repeated calls for one name return the same rule set, so rules added later
                // extend it.
                _validations.Add(propertyName, validation);
            }

            return validation;
        }

        protected PropertyValidation AddValidationFor<T>(Expression<Func<T>> property)
        {
            return AddValidationFor(GetPropertyName(property));
        }

        private void CheckAll()
        {
            // The keys are copied first, so an ErrorsChanged handler that adds a rule during a
            // check does not break the loop.
            foreach (var propertyName in _validations.Keys.ToArray())
            {
                Check(propertyName);
            }
        }

        private void Check(string propertyName)
        {
            var hadError = _errors.TryGetValue(propertyName, out var oldError);
            if (_validations[propertyName].IsValid(out var error))
            {
                _errors.Remove(propertyName);
                if (!hadError)
                {
                    return;
                }
            }
            else
            {
                _errors[propertyName] = error;
                // An unchanged message raises nothing, so listeners only hear of new, changed or
                // cleared errors.
                if (hadError && oldError == error)
                {
                    return;
                }
            }

            ErrorsChanged?.Invoke(this, new DataErrorsChangedEventArgs(propertyName));
        }
    }
}
