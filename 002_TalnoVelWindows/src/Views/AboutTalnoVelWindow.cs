/*
 * Shows a non-resizable About window whose content is enlarged by the view model's UiScale through
 * a LayoutTransformControl. It stays in step with that scale by listening to the model's
 * PropertyChanged. Keyboard shortcuts either close the window or invoke the closeAll and newWindow
 * callbacks supplied by the caller. On close it unsubscribes from the model and releases the icon
 * bitmap it loaded.
 */
using System.ComponentModel;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using TalnoVel.Windows.ViewModels;

namespace TalnoVel.Windows.Views;

internal sealed class AboutTalnoVelWindow : Window
{
    private MainWindowViewModel model;
    private Action closeAll;
    private Action newWindow;
    private ScaleTransform transform;
    private Image icon;
    private Bitmap bitmap;

    /// <summary>The About box: icon, name and version at the window's zoom; Esc or Ctrl+W closes it, Ctrl+Shift+W closes every window, Ctrl+N opens a new one.</summary>
    public AboutTalnoVelWindow(MainWindowViewModel model, Action closeAll, Action newWindow)
    {
        this.model = model;
        this.closeAll = closeAll;
        this.newWindow = newWindow;
        Title = "About TalnoVel";
        CanResize = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        // The base size of 284×148 is multiplied by the same factor as the content transform, so
        // scale 1.5 gives 426×222.
        Width = 284d * model.UiScale;
        Height = 148d * model.UiScale;
        bitmap = new Bitmap(Avalonia.Platform.AssetLoader.Open(new Uri("avares://TalnoVel.Windows/Assets/app-icon.png")));
        icon = new Image { Source = bitmap, Width = 64, Height = 64 };
        transform = new ScaleTransform(model.UiScale, model.UiScale);
        var text = new StackPanel { Spacing = 4, VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center };
        text.Children.Add(new TextBlock { Text = "TalnoVel", FontSize = 20, FontWeight = FontWeight.SemiBold });
        text.Children.Add(new TextBlock { Text = "Version " + model.AppVersionText, Opacity = 0.7 });
        var row = new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, Spacing = 16, Margin = new Avalonia.Thickness(20) };
        row.Children.Add(icon);
        row.Children.Add(text);
        Content = new LayoutTransformControl { LayoutTransform = transform, Child = row };
        KeyDown += OnKeyDown;
        Closed += OnClosed;
        model.PropertyChanged += OnModelPropertyChanged;
    }

    private void OnKeyDown(object sender, KeyEventArgs args)
    {
        // Because && binds tighter than ||, this matches Escape with any modifiers, or W with
        // Control alone. Ctrl+Shift+W fails the exact comparison and reaches the next check.
        if (args.Key == Key.Escape || args.Key == Key.W && args.KeyModifiers == KeyModifiers.Control)
        {
            Close();
            args.Handled = true;
            return;
        }
        if (args.Key == Key.W && args.KeyModifiers == (KeyModifiers.Control | KeyModifiers.Shift))
        {
            closeAll();
            args.Handled = true;
            return;
        }
        if (args.Key == Key.N && args.KeyModifiers == KeyModifiers.Control)
        {
            newWindow();
            args.Handled = true;
        }
    }

    /// <summary>
    /// Only UiScale changes matter here. The transform and the window size are updated together so
    /// the scaled content keeps fitting the window.
    /// </summary>
    private void OnModelPropertyChanged(object sender, PropertyChangedEventArgs args)
    {
        if (args.PropertyName != "UiScale")
        {
            return;
        }
        transform.ScaleX = transform.ScaleY = model.UiScale;
        Width = 284d * model.UiScale;
        Height = 148d * model.UiScale;
    }

    /// <summary>
    /// Unsubscribing stops the model's event from keeping this closed window reachable. The image
    /// source is cleared before disposal so the Image no longer refers to a disposed bitmap.
    /// </summary>
    private void OnClosed(object sender, EventArgs args)
    {
        model.PropertyChanged -= OnModelPropertyChanged;
        icon.Source = null;
        bitmap.Dispose();
    }
}
