using Avalonia.Controls;

namespace LorneLin.Desktop;

public partial class MainWindow : Window
{
}
