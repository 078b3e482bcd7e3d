namespace QuavaRix.Desktop.Services;

using System;
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Windows.Automation;
using System.Windows.Threading;

using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

/// <summary>
/// The corner toasts: <c>Success</c>, <c>Info</c>, <c>Warning</c>, <c>Error</c>, each a
/// one-liner that adds a toast to the corner.
/// </summary>
[SuppressMessage(
    "Style",
    "IDE1006:Naming rules",
    Justification = "RelayCommand-generated members use the [ObservableProperty] camelCase convention here.")]
public sealed partial class Toasts : ObservableObject
{
    /// <summary>At most four at once; the oldest goes first.</summary>
    public const int MaxVisible = 4;

    public ObservableCollection<Toast> Items { get; } = [];

    /// <summary>
    /// One dispatcher timer for all of them rather than one per toast; <see cref="Tick"/> is
    /// then the whole lifetime logic and the tests call it directly without waiting in real
    /// time for anything.
    /// </summary>
    private readonly DispatcherTimer _timer;

    /// <summary>50 ms between ticks.</summary>
    private const double TickMs = 50;

    public Toasts()
    {
        // Created stopped until a toast is shown; ticks on the constructing thread's dispatcher at
        // Background priority so draining yields to input and rendering.
        _timer = new DispatcherTimer(TimeSpan.FromMilliseconds(TickMs), DispatcherPriority.Background, (_, _) => Tick(), Dispatcher.CurrentDispatcher);
        // The DispatcherTimer constructor that takes a callback starts the timer, so it is stopped
        // at once; Show starts it again.
        _timer.Stop();
    }

    public void Success(string text, string title = "Done") => Show("success", title, text);

    public void Info(string text, string title = "Info") => Show("info", title, text);

    public void Warning(string text, string title = "Heads up") => Show("warning", title, text);

    public void Error(string text, string title = "Something went wrong") => Show("error", title, text);

    /// <summary>
    /// The general call. <paramref name="lifetimeMs"/> overrides the per-kind default.
    /// </summary>
    public Toast Show(string kind, string title, string text, string? actionLabel = null, Action? action = null, double? lifetimeMs = null)
    {
        Toast toast = new() { Kind = kind, Title = title, Text = text, ActionLabel = actionLabel, Action = action, Lifetime = lifetimeMs };
        Items.Add(toast);
        // Trims from the front, the oldest, so the toast just added always survives; a fifth toast
        // pushes out the first.
        while (Items.Count > MaxVisible)
        {
            Items.RemoveAt(0);
        }

        // Starting an already running timer is harmless, so every Show can call it without
        // checking.
        _timer.Start();
        return toast;
    }

    [RelayCommand]
    private void Dismiss(Toast toast) => Items.Remove(toast);

    [RelayCommand]
    private void RunAction(Toast toast)
    {
        // Removed before the action runs, so an action that throws or shows a new toast still
        // leaves this one gone.
        Items.Remove(toast);
        toast.Action?.Invoke();
    }

    [RelayCommand]
    private static void Pause(Toast toast) => toast.Paused = true;

    [RelayCommand]
    private static void Resume(Toast toast) => toast.Paused = false;

    /// <summary>
    /// Drains every running toast by one tick, removes the ones that reached zero, and
    /// stops the timer when the last one goes.
    /// </summary>
    internal void Tick()
    {
        // Iterates a copy because expired toasts are removed from Items inside the loop.
        foreach (Toast toast in Items.ToList())
        {
            if (toast.Paused)
            {
                continue;
            }

            // One tick drains 100 × 50 / lifetime percent: a 3000 ms success toast loses about
            // 1.67 per tick and goes after 60 ticks.
            toast.Progress -= 100.0 * TickMs / toast.LifetimeMs;
            if (toast.Progress <= 0)
            {
                Items.Remove(toast);
            }
        }

        // Checked even when every toast is paused, so the timer keeps running while any toast
        // remains, paused or not.
        if (Items.Count == 0)
        {
            _timer.Stop();
        }
    }
}

/// <summary>
/// One toast. The kind-derived members (<see cref="Icon"/>, <see cref="Tone"/>,
/// <see cref="LiveSetting"/>) are plain read-only properties rather than observable, because
/// a toast's kind never changes.
/// </summary>
public sealed partial class Toast : ObservableObject
{
    public required string Kind { get; init; }

    public required string Title { get; init; }

    public required string Text { get; init; }

    public string? ActionLabel { get; init; }

    public Action? Action { get; init; }

    /// <summary>
    /// Null means the per-kind default: success 3 s, info 4 s, warning 6 s, anything else 8 s.
    /// </summary>
    public double? Lifetime { get; init; }

    public bool HasAction => ActionLabel is not null && Action is not null;

    /// <summary>An icon name for the toast's kind.</summary>
    public string Icon => Kind switch
    {
        "success" => "circle-check",
        "error" => "circle-x",
        "warning" => "triangle-alert",
        _ => "info",
    };

    public string Tone => Kind switch
    {
        "success" => "success",
        "error" => "danger",
        "warning" => "warning",
        _ => "info",
    };

    /// <summary>
    /// Errors get an assertive announcement that interrupts whatever the screen reader is
    /// saying; the rest are polite and wait their turn.
    /// </summary>
    public AutomationLiveSetting LiveSetting => Kind == "error" ? AutomationLiveSetting.Assertive : AutomationLiveSetting.Polite;

    /// <summary>100 (just shown) down to 0 (about to be removed), for the progress bar's width.</summary>
    [ObservableProperty]
    private double _progress = 100;

    /// <summary>
    /// True while the pointer or focus is inside the toast. The timer checks this before
    /// draining, which is what makes "pause on hover" work without the toast having to
    /// manage its own stopwatch.
    /// </summary>
    internal bool Paused { get; set; }

    /// <summary>
    /// A lifetime of zero would make the drain infinite and remove the toast on its first running
    /// tick.
    /// </summary>
    internal double LifetimeMs => Lifetime ?? Kind switch
    {
        "success" => 3000,
        "info" => 4000,
        "warning" => 6000,
        _ => 8000,
    };
}
