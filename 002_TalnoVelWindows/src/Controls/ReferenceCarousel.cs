using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;

namespace TalnoVel.Windows.Controls;

/// <summary>
/// A horizontal strip of reference cards that scrolls; while something is dragged over it, holding
/// the pointer near an edge scrolls that way.
/// </summary>
public sealed class ReferenceCarousel : UserControl
{
    private const double EdgeWidth = 28, Step = 24;
    private readonly ScrollViewer _scroller = new()
    {
        HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto,
        VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled,
    };

    public ReferenceCarousel()
    {
        Content = _scroller;
        DragDrop.SetAllowDrop(this, true);
        AddHandler(DragDrop.DragOverEvent, OnDragOver, Avalonia.Interactivity.RoutingStrategies.Tunnel);
    }

    public Control? StripContent
    {
        get => _scroller.Content as Control;
        set => _scroller.Content = value;
    }

    public bool DragAutoScrollEnabled { get; set; }

    /// <summary>Scrolls the card at the given position in the strip into view.</summary>
    public void ScrollToReference(int index)
    {
        if (StripContent is Panel { Children: var cards } && index >= 0 && index < cards.Count)
            cards[index].BringIntoView();
    }

    private void OnDragOver(object? sender, DragEventArgs args)
    {
        if (!DragAutoScrollEnabled) return;
        var x = args.GetPosition(this).X;
        var offset = _scroller.Offset;
        if (x < EdgeWidth) _scroller.Offset = offset.WithX(Math.Max(0, offset.X - Step));
        else if (x > Bounds.Width - EdgeWidth) _scroller.Offset = offset.WithX(offset.X + Step);
    }
}
