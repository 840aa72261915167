// Stands in for FFImageLoading.Maui (namespaces FFImageLoading, FFImageLoading.Maui): the builder hook, the cached
// (SVG) image views and Stream.ToByteArray.
namespace FFImageLoading
{
	public static class StreamExtensions
	{
		public static byte[] ToByteArray(this Stream stream)
		{
			if (stream is MemoryStream memory)
				return memory.ToArray();
			using var copy = new MemoryStream();
			stream.CopyTo(copy);
			return copy.ToArray();
		}
	}
}

namespace FFImageLoading.Maui
{
	public static class HostingExtensions
	{
		public static MauiAppBuilder UseFFImageLoading(this MauiAppBuilder builder) => builder;
	}

	public class CachedImage : View
	{
		public static readonly BindableProperty SourceProperty = BindableProperty.Create(nameof(Source), typeof(ImageSource), typeof(CachedImage));

		public ImageSource Source
		{
			get => (ImageSource)GetValue(SourceProperty);
			set => SetValue(SourceProperty, value);
		}
	}

	/// <summary>An SVG image whose text has each ReplaceStringMap key replaced by its value before drawing.</summary>
	public class SvgCachedImage : CachedImage
	{
		public static readonly BindableProperty ReplaceStringMapProperty = BindableProperty.Create(nameof(ReplaceStringMap), typeof(Dictionary<string, string>), typeof(SvgCachedImage));

		public Dictionary<string, string> ReplaceStringMap
		{
			get => (Dictionary<string, string>)GetValue(ReplaceStringMapProperty);
			set => SetValue(ReplaceStringMapProperty, value);
		}
	}
}
