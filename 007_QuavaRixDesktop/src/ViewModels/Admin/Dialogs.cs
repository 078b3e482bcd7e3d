using System.Collections.Generic;
using System.Printing;
using System.Threading.Tasks;
using QuavaRix.Backup;
using QuavaRix.Counters;
using QuavaRix.Data;
using QuavaRix.Domain;
using QuavaRix.Domain.Access;
using QuavaRix.Domain.Parties;
using QuavaRix.Domain.Sales;
using QuavaRix.Desktop.Services;
using QuavaRix.Desktop.Support;
using QuavaRix.Legacy;
using QuavaRix.Licensing;
using QuavaRix.Printing.Documents;
using QuavaRix.Update;
using QuavaRix.Desktop.ViewModels.Sales;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Data.Sqlite;

namespace QuavaRix.Desktop.ViewModels.Admin;

/// <summary>Shared shape of the dialogs the administrator pages open inside their window.</summary>
public abstract class SystemDialog<T> : SystemDialog
{
    /// <summary>
    /// Continuations run asynchronously, so Complete or Cancel never runs the opener's code inline
    /// inside a button command.
    /// </summary>
    private readonly TaskCompletionSource<T?> _answer =
        new(System.Threading.Tasks.TaskCreationOptions.RunContinuationsAsynchronously);

    /// <summary>Completes once the user has answered, with <see langword="null"/> when they cancelled.</summary>
    public Task<T?> Answer => _answer.Task;

    /// <inheritdoc />
    public override bool IsDone => _answer.Task.IsCompleted;

    /// <inheritdoc />
    public override void Cancel() => _answer.TrySetResult(default);

    /// <summary>Close the dialog and hand its answer back to whoever opened it.</summary>
    protected void Complete(T? value) => _answer.TrySetResult(value);
}

/// <summary>A message with a single OK. Closing it yields <see langword="true"/>.</summary>
public sealed partial class NoticeDialog : SystemDialog<bool>
{
    private readonly string _title;
    private readonly string _message;
    private readonly string _tone;
    private readonly string _icon;

    /// <summary>
    /// By default a notice is styled as a warning.
    /// </summary>
    public NoticeDialog(string title, string message, string tone = "warning", string icon = "triangle-alert")
    {
        _title = title;
        _message = message;
        _tone = tone;
        _icon = icon;
    }

    public override string Title => _title;

    public override string Icon => _icon;

    public override string Tone => _tone;

    /// <inheritdoc />
    public override double Width => 440;

    /// <summary>The message.</summary>
    public string Message => _message;

    /// <summary>
    /// OK is the only way to answer; cancel yields false, the default for bool.
    /// </summary>
    [RelayCommand]
    private void Ok() => Complete(true);
}

/// <summary>
/// A yes/no question with free-form paragraphs and explicit button labels.
/// </summary>
public sealed partial class QuestionDialog : SystemDialog<bool>
{
    public QuestionDialog(
        string title,
        string lead,
        IReadOnlyList<string> paragraphs,
        string confirmLabel,
        string cancelLabel = "Cancel",
        string confirmStyle = "BtnPrimary",
        string tone = "brand",
        string icon = "circle-help",
        double width = 460)
    {
        Title = title;
        Lead = lead;
        Paragraphs = paragraphs;
        ConfirmLabel = confirmLabel;
        CancelLabel = cancelLabel;
        ConfirmStyle = confirmStyle;
        Tone = tone;
        Icon = icon;
        Width = width;
    }

    public override string Title { get; }

    public override string Icon { get; }

    public override string Tone { get; }

    public override double Width { get; }

    public string Lead { get; }

    public IReadOnlyList<string> Paragraphs { get; }

    public string ConfirmLabel { get; }

    public string CancelLabel { get; }

    /// <summary>Resource key of the confirm button's style (<c>BtnPrimary</c>, <c>BtnDanger</c>...).</summary>
    public string ConfirmStyle { get; }

    [RelayCommand]
    private void Confirm() => Complete(true);

    /// <summary>
    /// Decline gives an explicit false, which an opener cannot tell apart from a cancel.
    /// </summary>
    [RelayCommand]
    private void Decline() => Complete(false);
}

/// <summary>One option of a toggle group.</summary>
public sealed partial class Choice : ObservableObject
{
    public Choice(object value, string label)
    {
        Value = value;
        Label = label;
    }

    public object Value { get; }

    public string Label { get; }

    [ObservableProperty]
    private bool _isSelected;
}
