// Stand-in for WPF-UI's FluentWindow (the library is not served here): a plain WPF Window under the
// library's XAML namespace, so MainWindow compiles and opens as an ordinary window.
using System.Windows;
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://schemas.lepo.co/wpfui/2022/xaml", "Wpf.Ui.Controls")]

namespace Wpf.Ui.Controls;

public class FluentWindow : Window
{
}
