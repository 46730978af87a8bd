/*
 * Picks category templates for a public list, hiding private categories behind the base selector's
 * NotSupportedTemplate.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media.Animation;
using Obritia.Models.ViewModels;

namespace Obritia.BelnoVio.Utilities
{
    public class ObritiaPublicCategoriesDataTemplateSelector : ObritiaCategoriesDataTemplateSelector
    {
        public override DataTemplate SelectTemplate(object item, DependencyObject container)
        {
            var viewModel = item as NoteCategoryViewModel;
            if (viewModel == null)
            {
                return base.SelectTemplate(null, container);
            }

            // Only an exact, case-sensitive "private" becomes null and so NotSupportedTemplate;
            // any other level, null included, gets the parent or child template.
            return base.SelectTemplate(viewModel.AccessLevel == "private" ? null : item, container);
        }
    }
}
