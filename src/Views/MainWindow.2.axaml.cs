using Avalonia.Controls;

namespace Core.Desktop.Views;

public partial class MainWindow : Window
{
    public MainWindow()
    {
        // Loads the compiled XAML; must run before any named control is used.
        InitializeComponent();
    }
}
