// Stand-in for MahApps.Metro, which no registry serves here (see README.md): a plain WPF window
// under the library's XAML namespace, with none of its styling.
using System.Windows;
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://metro.mahapps.com/winfx/xaml/controls", "MahApps.Metro.Controls")]

namespace MahApps.Metro.Controls
{
    public class MetroWindow : Window
    {
    }
}
