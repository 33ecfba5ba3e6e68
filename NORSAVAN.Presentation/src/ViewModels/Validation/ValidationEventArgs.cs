/*
 * Event arguments carrying an array of error messages, stored as given.
 */
namespace NORSAVAN.Presentation.ViewModels.Validation
{
    public class ValidationEventArgs : System.EventArgs
    {
        public ValidationEventArgs(string[] errors)
        {
            Errors = errors;
        }

        public string[] Errors { get; }
    }
}
