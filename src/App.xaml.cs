using System.Windows;

namespace SelviNo
{
    public partial class App : Application
    {
    }
}
