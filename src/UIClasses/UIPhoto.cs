namespace WelveRio.UIClasses
{
    /// <summary>
    /// A photo already saved in the cache photo folder.
    /// </summary>
    public class UIPhoto : IMultiplePhotoPlaceholder
    {
        public UIPhoto(string filePath)
        {
            FilePath = filePath;
        }

        public string FilePath { get; }
    }
}
