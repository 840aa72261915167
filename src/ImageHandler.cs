using System;
using System.IO;
using WelveRio;
using static WelveRio.HelperFunctions;
using Android.Graphics;

[assembly: Microsoft.Maui.Controls.Dependency(typeof(ImageHandler))]

namespace WelveRio;

// All the code in this file is only included on Android.
public class ImageHandler : IImageHandler
{
	#region IImageHandler Members

	public string CompressImageToString(Stream stream, int maxDimension)
	{
		return Android.Util.Base64.EncodeToString(CompressImageToArray(stream, maxDimension), Android.Util.Base64Flags.Default);
	}

	/// <summary>
	/// Decodes the image and scales it so that the checked side is no larger than maxDimension,
	/// keeping the aspect ratio. It is always re-encoded as JPEG at quality 100. For example,
	/// 3000x4000 with maxDimension 1000 becomes 1000x1333.
	/// </summary>
	public byte[] CompressImageToArray(Stream stream, int maxDimension)
	{
		byte[] data;

		using (var ms = new MemoryStream())
		{
			stream.CopyTo(ms);
			data = ms.ToArray();
		}

		var bitmap = BitmapFactory.DecodeByteArray(data, 0, data.Length);

		// Decimal keeps the scale ratio exact before it is truncated to int pixels.
		decimal newHeight, newWidth;

		newWidth = bitmap.Width;
		newHeight = bitmap.Height;
		bool isPortrait = newHeight > newWidth;

		if (isPortrait && (newWidth > maxDimension))
		{
			newWidth = maxDimension;
			newHeight = bitmap.Height * (newWidth / bitmap.Width);
		}
		else if (!isPortrait && (newHeight > maxDimension))
		{
			newHeight = maxDimension;
			newWidth = bitmap.Width * (newHeight / bitmap.Height);
		}

		if ((newWidth != bitmap.Width) || (newHeight != bitmap.Height))
		{
			var scaledBitmap = Bitmap.CreateScaledBitmap(bitmap, (int)newWidth, (int)newHeight, true);
			using (var ms = new MemoryStream())
			{
				scaledBitmap.Compress(Bitmap.CompressFormat.Jpeg, 100, ms);
				data = ms.ToArray();
			}
		}
		else
		{
			// just compress it
			using (var ms = new MemoryStream())
			{
				bitmap.Compress(Bitmap.CompressFormat.Jpeg, 100, ms);
				data = ms.ToArray();
			}
		}

		return data;


	}

	#endregion
}
