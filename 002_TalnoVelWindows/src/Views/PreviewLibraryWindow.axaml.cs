/*
 * Avalonia window code-behind; the constructor only loads its XAML-defined layout.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;

namespace TalnoVel.Windows.Views;

public partial class PreviewLibraryWindow : Window
{
    public PreviewLibraryWindow()
    {
        InitializeComponent();
    }
}
