/*
 * Picks a ComboBox item template by where the item is shown. It walks up the visual tree from the
 * container and returns DropdownItemsTemplate inside a ComboBoxItem, otherwise
 * SelectedItemTemplate.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace NORSAVAN.Presentation.Utils
{
    public class ComboBoxTemplateSelector : DataTemplateSelector
    {
        public DataTemplate SelectedItemTemplate { get; set; }
        public DataTemplate DropdownItemsTemplate { get; set; }

        public override DataTemplate SelectTemplate(object item, DependencyObject container)
        {
            DependencyObject parent = container;
            while (parent != null)
            {
                if (parent is ComboBox || parent is ComboBoxItem)
                    break;

                parent = VisualTreeHelper.GetParent(parent);
            }

            // A null parent, reached when there is no ComboBox ancestor, also falls through to
            // SelectedItemTemplate.
            if (parent is ComboBoxItem)
                return DropdownItemsTemplate;

            return SelectedItemTemplate;
        }
    }
}
