/*
 * Picks NewPhotoTemplate for UINewPhoto items and UIPhotoTemplate for UIPhoto items; UINewPhoto is
 * checked first, and any other item throws ArgumentException.
 */
using WelveRio.UIClasses;

namespace WelveRio;

public class UIPhotoTemplateSelector : DataTemplateSelector
{
	public DataTemplate? UIPhotoTemplate { get; set; }
	public DataTemplate? NewPhotoTemplate { get; set; }

	protected override DataTemplate? OnSelectTemplate(object item, BindableObject container)
	{
		return item switch
		{
			UINewPhoto _ => NewPhotoTemplate,
			UIPhoto _ => UIPhotoTemplate,
			_ => throw new ArgumentException("Invalid type", nameof(item))
		};
	}
}
