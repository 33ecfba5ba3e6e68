/*
 * Code-behind that only loads the control's markup, nothing else.
 */
using System.Windows.Controls;

namespace NORSAVAN.Library.Views.License
{
    public partial class UserInfoView : UserControl
    {
        public UserInfoView()
        {
            InitializeComponent();
        }
    }
}
