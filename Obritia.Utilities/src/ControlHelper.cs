/*
 * Holds two small XAML helpers: a content control that picks its template again whenever its
 * content changes, and lookups for a named visual state group or for the first element of a given
 * type.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Linq;

namespace Obritia.Utilities
{
    public class DataTemplateSelector : ContentControl
    {
        public virtual DataTemplate SelectTemplate(object item, DependencyObject container)
        {
            // Null leaves the content without a template; a subclass overrides this to choose a
            // template for each item.
            return null;
        }

        protected override void OnContentChanged(object oldContent, object newContent)
        {
            base.OnContentChanged(oldContent, newContent);
            ContentTemplate = SelectTemplate(newContent, this);
        }
    }

    public static class VisualElementsHelper
    {
        public static VisualStateGroup FindVisualState(FrameworkElement element, string name)
        {
            if (element == null) return null;
            var groups = VisualStateManager.GetVisualStateGroups(element);
            return groups.Cast<VisualStateGroup>().FirstOrDefault(group => group.Name == name);
        }

        public static T FindVisualChild<T>(DependencyObject element) where T : class
        {
            DependencyObject parent = element;
            int i = 0;
            while (parent != null)
            {
                if (parent is T)
                {
                    return parent as T;
                }
                // The element itself is tested first, then each direct child in index order;
                // deeper descendants are never searched, and null ends the loop once the children
                // run out.
                parent = i < VisualTreeHelper.GetChildrenCount(element)
                             ? VisualTreeHelper.GetChild(element, i++)
                             : null;
            }
            return null;
        }
    }

}
