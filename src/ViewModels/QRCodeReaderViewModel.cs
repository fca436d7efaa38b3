/*
 * Empty view model, separate from the QRCodeReaderViewModel nested in MainWindow.
 */
namespace SelviNo.ViewModels
{
    public class QRCodeReaderViewModel
    {
        public QRCodeReaderViewModel() { }
    }
}
