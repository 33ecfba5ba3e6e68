/*
 * Lets callers read the typed password and clear the password box.
 */
namespace NORSAVAN.Library.Views.License;
public partial class LoginView
{
    public LoginView()
    {
        InitializeComponent();
    }

    public string GetPassword() => passwordBox.Password;

    public void ResetPassword() => passwordBox.Clear();
}
