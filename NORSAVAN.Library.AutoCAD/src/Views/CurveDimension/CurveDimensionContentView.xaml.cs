using System.Diagnostics.CodeAnalysis;
using System.Windows.Controls;
using NORSAVAN.Library.Common;

namespace NORSAVAN.Library.Views.CurveDimension
{
    /// <summary>
    /// Логика взаимодействия для CurveDimensionContentView.xaml.
    /// </summary>
    [ExcludeFromCodeCoverage]
    [NonLinearClass]
    public partial class CurveDimensionContentView : UserControl
    {
        /// <summary>
        /// Initializes a new instance of the CurveDimensionContentView class.
        /// </summary>
        public CurveDimensionContentView()
        {
            // InitializeComponent builds the content tree from XAML and has to run before anything
            // else touches its elements.
            InitializeComponent();
        }
    }
}
