/*
 * Extends LibVLCSharp's VideoView so that, on Windows, the native surface it creates is handed to
 * the MediaPlayer, and a player's earlier window handle is put back when the player is swapped or
 * the surface destroyed. It also takes over the library's floating overlay window through
 * reflection on private members. On attach, the overlay content is wrapped in a scale transform,
 * and the library's own position handlers are swapped for UpdateOverlayGeometry. The overlay is
 * made non-activating once it opens. On every owner layout or move, UpdateOverlayGeometry sizes
 * and places the overlay over the control's screen rectangle and clips it to the part that no
 * clipping ancestor or the owner window hides.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Reflection;
using System.Runtime.InteropServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform;
using Avalonia.VisualTree;
using LibVLCSharp.Avalonia;
using LibVLCSharp.Shared;

namespace TalnoVel.Windows.Controls;

/// <summary>
/// VideoView variant that keeps libVLC rendering into its own native surface
/// and keeps the library's floating overlay window scaled and clipped to the
/// control's on-screen bounds without taking activation from its owner.
/// </summary>
public sealed class EmbeddedVideoView : VideoView
{
    // Registered for this type so bindings go through the setter below, which
    // restores the previous player's window handle when it is replaced.
    public static readonly new DirectProperty<EmbeddedVideoView, MediaPlayer> MediaPlayerProperty =
        VideoView.MediaPlayerProperty.AddOwner<EmbeddedVideoView>(
            view => view.MediaPlayer,
            (view, player) => view.MediaPlayer = player);

    /// <summary>
    /// These lookups run once, during type initialization; if a private member is missing, the type
    /// initializer throws, so the control fails at first use instead of misbehaving later.
    /// </summary>
    private static readonly FieldInfo FloatingContentField =
        typeof(VideoView).GetField("_floatingContent", BindingFlags.Instance | BindingFlags.NonPublic)
        ?? throw new InvalidOperationException("The pinned video library overlay contract has changed.");

    private static readonly MethodInfo OverlayPositionMethod =
        typeof(VideoView).GetMethod("VisualRoot_UpdateOverlayPosition", BindingFlags.Instance | BindingFlags.NonPublic)
        ?? throw new InvalidOperationException("The pinned video library geometry contract has changed.");

    /// <summary>
    /// Win32 GWL_EXSTYLE index and WS_EX_NOACTIVATE flag, used with the window-long calls in
    /// OnOverlayOpened.
    /// </summary>
    private const int GwlpExtendedStyle = -20;
    private const nint WsExNoActivate = 0x08000000;

    /// <summary>
    /// The scale and clip objects are created once and changed in place by UpdateOverlayGeometry;
    /// _overlaySurface is set only when the overlay content was a Control, and without it geometry
    /// updates do nothing.
    /// </summary>
    private readonly ScaleTransform _overlayScale = new();
    private readonly RectangleGeometry _overlayClip = new();
    private Window? _overlayWindow;
    private Window? _overlayOwner;
    private LayoutTransformControl? _overlaySurface;

    /// <summary>
    /// Reuses the styles and template written for VideoView.
    /// </summary>
    protected override Type StyleKeyOverride => typeof(VideoView);

    public new MediaPlayer? MediaPlayer
    {
        get => base.MediaPlayer;
        set
        {
            if (base.MediaPlayer == value) return;
            var oldPlayer = base.MediaPlayer;
            // Captured before the base setter runs, so the restore below uses the value from
            // before the swap.
            var oldHwnd = IsAlive(oldPlayer) ? oldPlayer.Hwnd : 0;
            // A disposed player, whose native reference is zero, is stored as null.
            if (!IsAlive(value)) value = null;
            base.MediaPlayer = value;
            // The old handle is restored only on Windows, for a still-live player, and when it
            // pointed somewhere other than this view's surface.
            if (OperatingSystem.IsWindows() && IsAlive(oldPlayer)
                && oldHwnd != 0 && oldHwnd != NativeSurfaceHandle)
                oldPlayer.Hwnd = oldHwnd;
            // The backing field only feeds the change notification for the new property.
            SetAndRaise(MediaPlayerProperty, ref _assignedPlayer, value);
        }
    }

    private MediaPlayer? _assignedPlayer;

    /// <summary>
    /// Zero whenever no native control exists; set in CreateNativeControlCore and cleared in
    /// DestroyNativeControlCore.
    /// </summary>
    public nint NativeSurfaceHandle { get; private set; }

    protected override void OnAttachedToVisualTree(VisualTreeAttachmentEventArgs args)
    {
        // Visibility is off during the base attach and overlay rewiring and is restored in finally
        // even if either throws; SetCurrentValue leaves any binding or style on IsVisible in
        // place.
        var wasVisible = IsVisible;
        if (wasVisible)
            SetCurrentValue(IsVisibleProperty, false);
        try
        {
            base.OnAttachedToVisualTree(args);
            // Nothing more happens unless the library created its overlay window and this control
            // is hosted in a Window.
            if (FloatingContentField.GetValue(this) is Window overlay
                && TopLevel.GetTopLevel(this) is Window owner)
            {
                overlay.ShowActivated = false;
                // The wrapping and handler hookup run once per overlay instance, so reattaching
                // with the same overlay adds no duplicate handlers.
                if (!ReferenceEquals(_overlayWindow, overlay))
                {
                    // Wrap the overlay content in a transform so it can be scaled
                    // to the control's on-screen size.
                    _overlayWindow = overlay;
                    overlay.Opened += OnOverlayOpened;
                    // A click on the overlay activates whichever Window hosts this control at that
                    // moment.
                    overlay.PointerPressed += (_, _) => (TopLevel.GetTopLevel(this) as Window)?.Activate();
                    if (overlay.Content is Control content)
                    {
                        // The content is fully detached from the overlay before it is given a new
                        // parent, since a control can have only one visual parent.
                        overlay.ClearValue(ContentControl.ContentProperty);
                        overlay.Content = null;
                        overlay.Presenter?.UpdateChild();
                        _overlaySurface = new LayoutTransformControl { Child = content, LayoutTransform = _overlayScale };
                        overlay.Content = _overlaySurface;
                    }
                }
                // Sharing the owner's name scope lets named lookups from the overlay content
                // resolve against the owner.
                NameScope.SetNameScope(overlay, NameScope.GetNameScope(owner));
                // Delegates built from the same method and target compare equal, so these removals
                // drop the library's own handlers; they run after every base attach.
                owner.LayoutUpdated -= OverlayPositionMethod.CreateDelegate<EventHandler>(this);
                owner.PositionChanged -= OverlayPositionMethod.CreateDelegate<EventHandler<PixelPointEventArgs>>(this);
                if (!ReferenceEquals(_overlayOwner, owner))
                {
                    DetachOverlayOwner();
                    _overlayOwner = owner;
                    owner.LayoutUpdated += UpdateOverlayGeometry;
                    owner.PositionChanged += UpdateOverlayGeometry;
                }
                // Syncs the overlay immediately instead of waiting for the owner's next layout
                // pass.
                UpdateOverlayGeometry(this, EventArgs.Empty);
            }
        }
        finally
        {
            if (wasVisible)
                SetCurrentValue(IsVisibleProperty, true);
        }
    }

    protected override void OnDetachedFromVisualTree(VisualTreeAttachmentEventArgs args)
    {
        DetachOverlayOwner();
        base.OnDetachedFromVisualTree(args);
    }

    private void DetachOverlayOwner()
    {
        if (_overlayOwner is not { } owner) return;
        owner.LayoutUpdated -= UpdateOverlayGeometry;
        owner.PositionChanged -= UpdateOverlayGeometry;
        _overlayOwner = null;
    }

    private void UpdateOverlayGeometry(object? sender, EventArgs args)
    {
        if (_overlayWindow is not { } overlay || _overlayOwner is not { } owner
            || _overlaySurface is not { } content || !Avalonia.VisualTree.VisualExtensions.IsAttachedToVisualTree(this)
            || Bounds.Width <= 0 || Bounds.Height <= 0) return;

        var screenBounds = ScreenBounds(this);
        if (screenBounds.Width <= 0 || screenBounds.Height <= 0) return;
        // Screen bounds are physical pixels, so dividing by the overlay's scaling gives its size
        // in DIPs. A 200x100 control at 150% is 300x150 px; on a 150% overlay that gives 200x100
        // with scale 1, on a 100% overlay 300x150 with scale 1.5.
        var width = screenBounds.Width / overlay.RenderScaling;
        var height = screenBounds.Height / overlay.RenderScaling;
        var scaleX = width / Bounds.Width;
        var scaleY = height / Bounds.Height;
        // This runs on every owner LayoutUpdated, so each value is written only when it differs.
        if (_overlayScale.ScaleX != scaleX) _overlayScale.ScaleX = scaleX;
        if (_overlayScale.ScaleY != scaleY) _overlayScale.ScaleY = scaleY;
        // Manual sizing with matching maximums makes the explicit Width and Height decide the
        // overlay size instead of its content.
        if (overlay.SizeToContent != SizeToContent.Manual)
            overlay.SizeToContent = SizeToContent.Manual;
        if (overlay.MaxWidth != width) overlay.MaxWidth = width;
        if (overlay.Width != width) overlay.Width = width;
        if (overlay.MaxHeight != height) overlay.MaxHeight = height;
        if (overlay.Height != height) overlay.Height = height;
        // Fractional pixel positions are truncated toward zero.
        var position = new PixelPoint((int)screenBounds.X, (int)screenBounds.Y);
        if (overlay.Position != position) overlay.Position = position;
        // Mirrors the owner's "modern" class so overlay styles follow the owner's.
        var hasMode = owner.Classes.Contains("modern");
        if (overlay.Classes.Contains("modern") != hasMode)
            overlay.Classes.Set("modern", hasMode);

        // If the control spans screen X 100..400 and a clipping ancestor ends at 250, the visible
        // width is 150 px, giving a local clip 100 DIPs wide at scaling 1.5.
        var visible = screenBounds.Intersect(ScreenBounds(owner));
        foreach (var ancestor in this.GetVisualAncestors())
        {
            if (ancestor is not { ClipToBounds: true }) continue;
            visible = visible.Intersect(ScreenBounds(ancestor));
        }
        // Negative offsets and sizes are clamped to zero, so an empty intersection yields a
        // zero-size clip that hides the content.
        var localClip = new Rect(
            Math.Max(0, visible.X - screenBounds.X) / overlay.RenderScaling,
            Math.Max(0, visible.Y - screenBounds.Y) / overlay.RenderScaling,
            Math.Max(0, visible.Width) / overlay.RenderScaling,
            Math.Max(0, visible.Height) / overlay.RenderScaling);
        if (_overlayClip.Rect != localClip)
            _overlayClip.Rect = localClip;
        if (content.Clip != _overlayClip)
            content.Clip = _overlayClip;
    }

    private static Rect ScreenBounds(Visual visual)
    {
        // Maps both corners to physical screen pixels and clamps the size at zero.
        var origin = visual.PointToScreen(default);
        var extent = visual.PointToScreen(new Point(visual.Bounds.Width, visual.Bounds.Height));
        return new Rect(origin.X, origin.Y, Math.Max(0, extent.X - origin.X), Math.Max(0, extent.Y - origin.Y));
    }

    private void OnOverlayOpened(object? sender, EventArgs args)
    {
        // Keep the overlay window from taking activation away from its owner.
        if (!OperatingSystem.IsWindows() || sender is not Window overlay
            || overlay.TryGetPlatformHandle() is not { } handle)
            return;

        // ORs the flag into the existing extended style so the other style bits are kept.
        var extendedStyle = GetWindowLongPtr(handle.Handle, GwlpExtendedStyle);
        SetWindowLongPtr(handle.Handle, GwlpExtendedStyle,
            extendedStyle | WsExNoActivate);
    }

    protected override IPlatformHandle CreateNativeControlCore(IPlatformHandle parent)
    {
        // Records the new surface and, on Windows, points a live player at it straight away.
        var handle = base.CreateNativeControlCore(parent);
        NativeSurfaceHandle = handle.Handle;
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows)
            && MediaPlayer is { } player && IsAlive(player))
            player.Hwnd = handle.Handle;
        return handle;
    }

    protected override void DestroyNativeControlCore(IPlatformHandle control)
    {
        // The player's handle is read before the base destroys the surface and restored afterwards
        // only when it pointed elsewhere.
        var player = MediaPlayer;
        var hwnd = IsAlive(player) ? player.Hwnd : 0;
        NativeSurfaceHandle = 0;
        base.DestroyNativeControlCore(control);
        if (OperatingSystem.IsWindows() && IsAlive(player)
            && hwnd != 0 && hwnd != control.Handle)
            player.Hwnd = hwnd;
    }

    /// <summary>
    /// A player counts as alive when it is non-null with a nonzero native reference; NotNullWhen
    /// lets callers skip further null checks.
    /// </summary>
    private static bool IsAlive([NotNullWhen(true)] MediaPlayer? player) =>
        player is not null && (nuint)player.NativeReference > 0;

    [DllImport("user32.dll", EntryPoint = "GetWindowLongPtrW")]
    private static extern nint GetWindowLongPtr(nint window, int index);

    [DllImport("user32.dll", EntryPoint = "SetWindowLongPtrW")]
    private static extern nint SetWindowLongPtr(nint window, int index, nint value);
}
