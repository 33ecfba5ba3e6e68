/*
 * Pairs a condition with a message factory, invoking each on every property read.
 */
namespace NORSAVAN.Presentation.ViewModels.Validation
{
    internal class ValidationRule
    {
        private readonly System.Func<bool> _validationCriteria;
        private readonly System.Func<string> _getErrorMessageFunc;

        public ValidationRule(System.Func<bool> validationCriteria, System.Func<string> getErrorMessageFunc)
        {
            _validationCriteria = validationCriteria;
            _getErrorMessageFunc = getErrorMessageFunc;
        }

        /// <summary>
        /// Inverted: the rule passes when the criteria returns false, so criteria describe the
        /// failing case.
        /// </summary>
        public bool IsValid => !_validationCriteria.Invoke();
        public string ErrorMessage => _getErrorMessageFunc.Invoke();
    }
}
