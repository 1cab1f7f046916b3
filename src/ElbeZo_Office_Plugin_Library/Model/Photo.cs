/*
 * An item of a job shown from an image file, found through ImagePath.
 */
namespace ElbeZo_Office_Plugin_Library.Model
{
    public class Photo : VPObject
    {
        public string ImagePath { get; set; }
    }
}
