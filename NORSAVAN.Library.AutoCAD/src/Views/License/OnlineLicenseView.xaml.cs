using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Windows.Controls;
using NORSAVAN.Library.Common;

namespace NORSAVAN.Library.Views.License
{
    /// <summary>
    /// Логика взаимодействия для OnlineLicenseView.xaml.
    /// </summary>
    [ExcludeFromCodeCoverage]
    [NonLinearClass]
    public partial class OnlineLicenseView : UserControl
    {
        /// <summary>
        /// Initializes a new instance of the OnlineLicenseView class.
        /// </summary>
        public OnlineLicenseView()
        {
            // InitializeComponent loads the XAML markup and wires named elements; nothing in this
            // control may touch them before it runs.
            InitializeComponent();
        }
    }
}
