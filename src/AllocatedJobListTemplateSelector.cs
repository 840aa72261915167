/*
 * Gives every list item the same JobViewCell template, whatever the item or its container.
 */
using Microsoft.Maui;
using Microsoft.Maui.Controls;

namespace WelveRio
{
    public class AllocatedJobListTemplateSelector : DataTemplateSelector
    {
        private readonly DataTemplate _jobTemplate;
        public AllocatedJobListTemplateSelector()
        {
            // The template is built once here and reused for every item.
            _jobTemplate = new DataTemplate(typeof(JobViewCell));
        }

        protected override DataTemplate OnSelectTemplate(object item, BindableObject container)
        {
            return _jobTemplate;
        }
    }
}
