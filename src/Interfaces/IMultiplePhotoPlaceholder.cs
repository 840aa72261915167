namespace WelveRio.Interfaces;

/// <summary>
/// An entry of the multiple photo page: a taken photo or the placeholder that takes a new one.
/// </summary>
public interface IMultiplePhotoPlaceholder
{
}
