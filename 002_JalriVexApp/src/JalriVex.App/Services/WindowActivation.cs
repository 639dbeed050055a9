using System.Windows;
using System.Windows.Threading;

namespace JalriVex.App.Services;

/// <summary>
/// Keeps AltTab returning somewhere recently used when a window closes.
/// </summary>
internal static class WindowActivation
{
    /// <summary>
    /// Tracked answers membership. Recent keeps order, most recently activated first, without
    /// duplicates.
    /// </summary>
    private static readonly HashSet<Window> Tracked = new();
    private static readonly List<Window> Recent = new();

    public static void Track(Window window)
    {
        // A duplicate Track returns here, so the handlers are attached only once.
        if (!Tracked.Add(window)) return;
        window.Activated += OnActivated;
        window.Closed += OnClosed;
        // An already active window raises no Activated, so it is recorded directly.
        if (window.IsActive) OnActivated(window, EventArgs.Empty);
    }

    private static void OnActivated(object? sender, EventArgs e)
    {
        var window = (Window)sender!;
        // Remove and then Insert moves the window to the front and never duplicates it.
        Recent.Remove(window);
        Recent.Insert(0, window);
    }

    private static void OnClosed(object? sender, EventArgs e)
    {
        var window = (Window)sender!;
        // Dropping a closed window from both static collections releases the references held to
        // it.
        Tracked.Remove(window);
        Recent.Remove(window);
        window.Activated -= OnActivated;
        window.Closed -= OnClosed;

        // Closed can fire while an owned message box is still unwinding. Give
        // the dispatcher one clean turn to settle ownership, then re-check what
        // is still tracked before activating it.
        var candidates = Recent.ToArray();
        // The snapshot keeps the order from the moment of closing. Membership and state are
        // rechecked when the callback runs.
        window.Dispatcher.BeginInvoke(DispatcherPriority.Background, () =>
        {
            if (window.Dispatcher.HasShutdownStarted) return;
            var next = candidates.FirstOrDefault(w => Tracked.Contains(w) && w.IsVisible && w.IsEnabled);
            if (next is not null) Activate(next);
        });
    }

    /// <summary>
    /// Hidden or disabled windows, such as those behind a modal dialog, are skipped.
    /// </summary>
    public static Window? Current =>
        Recent.FirstOrDefault(w => Tracked.Contains(w) && w.IsVisible && w.IsEnabled);

    public static void Show(Window window)
    {
        Track(window);
        window.Show();

        // Owner/message-box unwinding can also give another window a lower-level
        // Activate after this call. One deferred reassertion keeps the newly
        // created window above it; later clicks/programmatic calls stay normal.
        window.Dispatcher.BeginInvoke(DispatcherPriority.Background, () =>
        {
            if (window.IsVisible && window.IsEnabled) Activate(window);
        });
    }

    public static void Activate(Window window)
    {
        if (!window.IsVisible || !window.IsEnabled) return;
        if (window.WindowState == WindowState.Minimized)
            window.WindowState = WindowState.Normal;
        window.Activate();

        // A second Activate at Background priority runs after pending higher-priority work that
        // could steal focus.
        window.Dispatcher.BeginInvoke(DispatcherPriority.Background, () =>
        {
            if (window.IsVisible && window.IsEnabled) window.Activate();
        });
    }
}
