/*
 * String codes for an image's source: uploaded, library or auto-library.
 */
namespace DraviLin.Shared.Models
{
    public static class ImageSourceTypes
    {
        public const string Uploaded = "uploaded";
        public const string Library = "library";
        public const string AutoLibrary = "auto-library";
    }
}
