/*
 * Declares an empty ImageViewModel with only a parameterless constructor.
 */
namespace SelviNo.ViewModels
{
    public class ImageViewModel
    {
        public ImageViewModel() { }

    }
}
