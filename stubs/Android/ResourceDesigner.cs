// Stands in for the Android resource designer assembly: the ids of the app's drawables
// (src/Platforms/Android/Resources/drawable).
namespace _Microsoft.Android.Resource.Designer
{
	public class ResourceConstant
	{
		public class Drawable
		{
			public const int notification_icon_background = 0x7f080001;
			public const int obdero_pin = 0x7f080002;
		}
	}
}
