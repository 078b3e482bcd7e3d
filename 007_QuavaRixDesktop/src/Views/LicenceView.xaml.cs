using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using QuavaRix.Desktop.Animation;
using QuavaRix.Desktop.ViewModels;

namespace QuavaRix.Desktop.Views;

/// <summary>One of the three steps under the card (01/02/03).</summary>
public sealed record LicenceStep(string Number, string Text);

/// <summary>
/// One support contact under the card. <see cref="Icon"/> is an icon key
/// ("phone", "globe", "mail").
/// </summary>
public sealed record LicenceContact(string Icon, string Label, string Value);

public partial class LicenceView : UserControl
{
    /// <summary>The three enrolment steps.</summary>
    public static readonly IReadOnlyList<LicenceStep> StepList =
    [
        new("1", "Enter your shop name and licence key"),
        new("2", "Click \"Activate Software\""),
        new("3", "That's it — the licence locks to this PC"),
    ];

    private readonly LicenceViewModel _vm;
    /// <summary>
    /// Drives how long the copied indicator stays on, two seconds after each copy.
    /// </summary>
    private readonly DispatcherTimer _copied = new() { Interval = TimeSpan.FromSeconds(2) };
    /// <summary>
    /// Clears the snack message four seconds after the last one was set.
    /// </summary>
    private readonly DispatcherTimer _snack = new() { Interval = TimeSpan.FromSeconds(4) };

    public LicenceView(LicenceViewModel vm)
    {
        InitializeComponent();
        _vm = vm;
        DataContext = vm;
        Steps.ItemsSource = StepList;
        Contacts.ItemsSource = new[]
        {
            new LicenceContact("phone", "WhatsApp / Call", vm.SupportPhone),
            new LicenceContact("globe", "Website", vm.SupportWebsite),
            new LicenceContact("mail", "Email", vm.SupportEmail),
        };

        // Each timer stops itself on its first tick, so every restart fires once.
        _copied.Tick += (_, _) => { _copied.Stop(); vm.Copied = false; };
        _snack.Tick += (_, _) => { _snack.Stop(); vm.SnackMessage = null; };

        // The view model is passed in and outlives nothing here, yet this subscription is never
        // removed.
        vm.PropertyChanged += OnViewModelChanged;
        PreviewKeyDown += OnPreviewKeyDown;
        Loaded += (_, _) =>
        {
            // Focus the shop field while it is empty, otherwise the key field.
            Dispatcher.BeginInvoke(() => (string.IsNullOrWhiteSpace(vm.ShopName) ? ShopBox : KeyBox).Focus(),
                DispatcherPriority.Input);
            // StartEntrance may already have been called.
            if (!IsEntranceStarted) ShowCard();
        };
        // Stopping both timers on unload keeps their ticks from writing to the view model
        // afterwards.
        Unloaded += (_, _) => { _copied.Stop(); _snack.Stop(); };
    }

    /// <summary>
    /// Set by StartEntrance so that Loaded does not jump the card to full opacity mid-fade.
    /// </summary>
    private bool IsEntranceStarted { get; set; }

    /// <summary>
    /// Fades the card up from transparent; with reduced motion the card is shown at once.
    /// </summary>
    public void StartEntrance()
    {
        IsEntranceStarted = true;
        if (Motion.Reduced)
        {
            ShowCard();
            return;
        }

        CardHost.BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(600))
        {
            EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut },
        });
    }

    /// <summary>Holds the card at full opacity — used when reduced motion skips the cross-fade.</summary>
    public void ShowCard()
    {
        // A running animation outranks a local value, so it is cleared before opacity is set.
        CardHost.BeginAnimation(OpacityProperty, null);
        CardHost.Opacity = 1;
    }

    /// <summary>
    /// Keyboard contract: Enter moves from the shop field to the key field and activates
    /// from the key field. While the transfer panel is open, Escape cancels it instead.
    /// </summary>
    private void OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        // The open transfer panel takes every key, so Enter can't activate behind it.
        if (_vm.IsTransferOpen)
        {
            if (e.Key == Key.Escape)
            {
                _vm.CancelTransferCommand.Execute(null);
                e.Handled = true;
            }
            return;
        }

        // Shift+Enter and other chords fall through untouched.
        if (e.Key != Key.Enter || Keyboard.Modifiers != ModifierKeys.None) return;
        // OriginalSource is compared, so only an Enter that starts in one of the two boxes is
        // handled.
        if (ReferenceEquals(e.OriginalSource, ShopBox))
        {
            KeyBox.Focus();
            e.Handled = true;
        }
        else if (ReferenceEquals(e.OriginalSource, KeyBox))
        {
            _vm.ActivateCommand.Execute(null);
            e.Handled = true;
        }
    }

    private void OnViewModelChanged(object sender, PropertyChangedEventArgs e)
    {
        switch (e.PropertyName)
        {
            case nameof(LicenceViewModel.Copied):
                // The timer is restarted, so a repeat copy gives a fresh two seconds rather than
                // the rest of the old count.
                if (_vm.Copied) { _copied.Stop(); _copied.Start(); }
                break;
            case nameof(LicenceViewModel.SnackMessage):
                // A null message, such as the one the timer writes, does not restart it.
                if (_vm.SnackMessage != null) { _snack.Stop(); _snack.Start(); }
                break;
            case nameof(LicenceViewModel.LicenceKey):
                // The key text may have been rewritten — keep the caret at the end.
                KeyBox.CaretIndex = KeyBox.Text.Length;
                break;
            case nameof(LicenceViewModel.IsTransferOpen):
                // Focus moves at input priority so the panel has been shown and can accept it.
                if (_vm.IsTransferOpen)
                    Dispatcher.BeginInvoke(() => TransferPanel.MoveFocus(new TraversalRequest(FocusNavigationDirection.First)),
                        DispatcherPriority.Input);
                break;
        }
    }
}
