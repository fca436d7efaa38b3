// Stand-in: only the members MainWindow.6.xaml.cs uses (RefreshTestPicture).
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
