using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media.Animation;
using Obritia.Utilities;
using Obritia.Models.ViewModels;

namespace Obritia.BelnoVio.Utilities
{
    /// <summary>
    /// Derived selectors force the fallback look by passing null as the item, so null must keep
    /// mapping to NotSupportedTemplate.
    /// </summary>
    public abstract class ObritiaCategoriesDataTemplateSelector : DataTemplateSelector
    {
        /// <summary>
        /// Gets or sets the parent category template.
        /// </summary>
        /// <value>
        /// The parent category template.
        /// </value>
        public DataTemplate ParentCategoryTemplate { get; set; }

        /// <summary>
        /// Gets or sets the child category template.
        /// </summary>
        /// <value>
        /// The child category template.
        /// </value>
        public DataTemplate ChildCategoryTemplate { get; set; }

        /// <summary>
        /// Gets or sets the not supported template.
        /// </summary>
        /// <value>
        /// The not supported template.
        /// </value>
        public DataTemplate NotSupportedTemplate { get; set; }

        public override DataTemplate SelectTemplate(object item, DependencyObject container)
        {
            var viewModel = item as NoteCategoryViewModel;
            if (viewModel == null)
            {
                return NotSupportedTemplate;
            }

            // An unset template property comes back as null. Only IsParentCategory is checked
            // here, so access level is left to subclasses.
            return viewModel.IsParentCategory ? ParentCategoryTemplate : ChildCategoryTemplate;
        }
    }
}
