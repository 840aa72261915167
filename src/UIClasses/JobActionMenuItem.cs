/*
 * Menu entry pairing a name set at construction with an Image value read through
 * ImageTypeConverter.
 */
namespace WelveRio.UIClasses
{
    public class JobActionMenuItem
    {
        public JobActionMenuItem(string name)
        {
            this.Name = name;

        }
        [System.ComponentModel.TypeConverter(typeof(ImageTypeConverter))]
        public string Image { get; set; }
        public string Name { get; set; }
    }
}
