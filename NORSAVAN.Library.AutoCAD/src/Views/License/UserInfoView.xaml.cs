using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Windows.Controls;
using NORSAVAN.Library.Common;

namespace NORSAVAN.Library.Views.License
{
    /// <summary>
    /// Логика взаимодействия для UserInfoView.xaml
    /// </summary>
    [ExcludeFromCodeCoverage]
    [NonLinearClass]
    public partial class UserInfoView : UserControl
    {
        /// <summary>
        /// Initializes a new instance of the UserInfoView class.
        /// </summary>
        public UserInfoView()
        {
            // InitializeComponent must run first so the named elements declared in the XAML exist
            // before any other code uses them.
            InitializeComponent();
        }
    }
}
