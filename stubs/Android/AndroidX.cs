// Stands in for AndroidX.Core (AndroidX.Core.App): ActivityCompat and NotificationCompat.
using Android.App;
using Android.Content;

namespace AndroidX.Core.App
{
	public static class ActivityCompat
	{
		/// <summary>The phone asks the user; the stand-in reports the request.</summary>
		public static void RequestPermissions(Activity activity, string[] permissions, int requestCode) =>
			StandIn.Phone.Say($"Permission requested: {string.Join(", ", permissions)}");
	}

	public static class NotificationCompat
	{
		public const int PriorityHigh = 1;

		public abstract class Style : Java.Lang.Object
		{
		}

		public class BigTextStyle : Style
		{
			internal string Text { get; private set; }

			public BigTextStyle BigText(string text)
			{
				Text = text;
				return this;
			}
		}

		public class Builder : Java.Lang.Object
		{
			string _title, _text;
			BigTextStyle _style;

			public Builder(Context context, string channelId) { }

			public Builder SetContentTitle(string title)
			{
				_title = title;
				return this;
			}

			public Builder SetContentText(string text)
			{
				_text = text;
				return this;
			}

			public Builder SetStyle(Style style)
			{
				_style = style as BigTextStyle;
				return this;
			}

			/// <summary>
			/// SetPriority, SetLights, SetSound and the other setters here keep nothing, so Build
			/// carries only a title and text; the AndroidX builder applies each.
			/// </summary>
			public Builder SetPriority(int priority) => this;

			public Builder SetLights(int argb, int onMs, int offMs) => this;

			public Builder SetAutoCancel(bool autoCancel) => this;

			public Builder SetDefaults(int defaults) => this;

			public Builder SetSmallIcon(int icon) => this;

			public Builder SetContentIntent(PendingIntent intent) => this;

			public Builder SetSound(Android.Net.Uri sound) => this;

			/// <summary>An expanded (big text) style shows its text in place of the content text.</summary>
			public Notification Build() => new() { Title = _title, Text = _style?.Text ?? _text };
		}
	}
}
