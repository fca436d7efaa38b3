// The controls that RefreshTestPicture (MainWindow.TestPictureAndCountdown.cs) builds, with only the members it uses.
using System.Windows.Controls;

namespace SelviNo
{
    /// <summary>
    /// A content holder with an on/off flag. Name, Content and Style come from ContentControl.
    /// </summary>
    public class Snackbar : ContentControl
    {
        public bool IsActive { get; set; }
    }

    /// <summary>
    /// Shows one picture: its Image is also its content.
    /// </summary>
    public class SnackbarBrightness : ContentControl
    {
        public SnackbarBrightness()
        {
            Content = Image;
        }

        public Image Image { get; } = new Image();
    }
}
