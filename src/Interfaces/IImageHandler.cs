namespace WelveRio.Interfaces;

/// <summary>
/// Scales a photo down so its longer side is at most width, and encodes it.
/// </summary>
public interface IImageHandler
{
    string CompressImageToString(Stream stream, int width);
    byte[] CompressImageToArray(Stream stream, int width);
}
