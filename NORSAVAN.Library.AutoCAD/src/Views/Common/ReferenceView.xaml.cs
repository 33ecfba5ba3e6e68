/*
 * Code-behind that loads the XAML content and then assigns a new ReferenceViewModel as
 * DataContext, so the view's bindings resolve against that instance.
 */
using System.Windows;
using System.Windows.Controls;
using Autodesk.AutoCAD.Internal;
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
