/*
 * Holds the validation rules for one named property, added in order through the chainable When
 * method, and reports the first rule that fails. Each When call wraps a condition and a message
 * factory in a ValidationRule.
 */
using System.Collections.Generic;
using System.Linq;

namespace NORSAVAN.Presentation.ViewModels.Validation
{
    public class PropertyValidation
    {
        private readonly IList<ValidationRule> _rules = new List<ValidationRule>();

        public PropertyValidation(string propertyName)
        {
            PropertyName = propertyName;
        }

        public string PropertyName { get; }

        public PropertyValidation When(System.Func<bool> validationCriteria, System.Func<string> errorMessageFunc)
        {
            var rule = new ValidationRule(validationCriteria, errorMessageFunc);
            _rules.Add(rule);

            return this;
        }

        public bool IsValid(out string errorMessage)
        {
            errorMessage = null;

            // Later rules are skipped once one fails; only that rule's message is built.
            var failedValidation = _rules.FirstOrDefault(x => !x.IsValid);
            if (failedValidation != null)
            {
                errorMessage = failedValidation.ErrorMessage;
                return false;
            }

            return true;
        }
    }
}
