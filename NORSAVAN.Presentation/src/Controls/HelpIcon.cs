/*
 * A user control whose content comes entirely from its loaded markup.
 */
namespace NORSAVAN.Presentation.Controls;

using System.Windows;
using System.Windows.Controls;

public partial class HelpIcon : UserControl
{
    public HelpIcon()
    {
        this.InitializeComponent();
    }
}
