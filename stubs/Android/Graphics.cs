// Stands in for Mono.Android's Android.Graphics: Color, and Bitmap/BitmapFactory decoding, scaling and
// compressing images (through SkiaSharp).
using SkiaSharp;

namespace Android.Graphics
{
	public readonly struct Color
	{
		readonly uint _argb;

		Color(uint argb) { _argb = argb; }

		public static Color Black => new(0xFF000000);
	}

	public class Bitmap : Java.Lang.Object
	{
		readonly SKBitmap _bitmap;

		internal Bitmap(SKBitmap bitmap) { _bitmap = bitmap; }

		public int Width => _bitmap.Width;

		public int Height => _bitmap.Height;

		public static Bitmap CreateScaledBitmap(Bitmap src, int dstWidth, int dstHeight, bool filter) =>
			new(src._bitmap.Resize(new SKImageInfo(dstWidth, dstHeight), filter ? new SKSamplingOptions(SKFilterMode.Linear, SKMipmapMode.Linear) : new SKSamplingOptions(SKFilterMode.Nearest)));

		public bool Compress(CompressFormat format, int quality, Stream stream)
		{
			using var data = _bitmap.Encode(format.Format, quality);
			if (data == null)
				return false;
			data.SaveTo(stream);
			return true;
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing)
				_bitmap.Dispose();
			base.Dispose(disposing);
		}

		public sealed class CompressFormat : Java.Lang.Object
		{
			CompressFormat(SKEncodedImageFormat format) { Format = format; }

			internal SKEncodedImageFormat Format { get; }

			public static CompressFormat Jpeg { get; } = new(SKEncodedImageFormat.Jpeg);
		}
	}

	public static class BitmapFactory
	{
		/// <summary>Null when the bytes are not an image, as on Android.</summary>
		public static Bitmap DecodeByteArray(byte[] data, int offset, int length)
		{
			using var skData = SKData.CreateCopy(data.AsSpan(offset, length));
			var bitmap = SKBitmap.Decode(skData);
			return bitmap == null ? null : new Bitmap(bitmap);
		}
	}
}
