/*
 * Lets callers read and clear the password box text directly, since its password is not data-bound
 * here.
 */
using System.Windows.Controls;

namespace NORSAVAN.Library.Views.License;

/// <summary>
/// Interaction logic for LoginView.xaml
/// </summary>
public partial class LoginView : UserControl
{
    public LoginView()
    {
        this.InitializeComponent();
    }

    public string GetPassword() => passwordBox.Password;

    public void ResetPassword() => passwordBox.Clear();
}
