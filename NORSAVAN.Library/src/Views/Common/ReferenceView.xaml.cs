/*
 * Code-behind for the reference view: it loads the XAML and gives the view a new
 * ReferenceViewModel as its DataContext, so markup bindings resolve against it.
 */
using System.Windows.Controls;
using NORSAVAN.Library.ViewModels.Common;

namespace NORSAVAN.Library.Views.Common
{
    /// <summary>
    /// Логика взаимодействия для ReferenceView.xaml
    /// </summary>
    public partial class ReferenceView : UserControl
    {
        public ReferenceView()
        {
            InitializeComponent();
            DataContext = new ReferenceViewModel();
        }
    }
}
