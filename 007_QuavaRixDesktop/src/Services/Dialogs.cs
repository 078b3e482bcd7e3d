using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace QuavaRix.Desktop.Services;

/// <summary>
/// The product's own prompts, shown as an overlay over the window.
///
/// A request is awaited, so the call site reads as a question and gets an answer without
/// the screen knowing how or where it is shown.
/// </summary>
public sealed partial class Dialogs : ObservableObject
{
    /// <summary>
    /// The prompt on screen, or null.
    /// </summary>
    [ObservableProperty]
    private ConfirmRequest? _current;

    /// <summary>
    /// Asks for a yes or no. <paramref name="danger"/> marks the confirm as a dangerous act.
    /// </summary>
    public Task<bool> ConfirmAsync(string title, string message, string confirmLabel = "Confirm",
        bool danger = false, string cancelLabel = "Cancel")
        => AskAsync(new ConfirmRequest
        {
            Title = title,
            Message = message,
            ConfirmLabel = confirmLabel,
            CancelLabel = cancelLabel,
            Danger = danger,
        });

    /// <summary>A few words or a figure typed into the box, then confirmed. Null is Cancel.</summary>
    public async Task<string?> PromptAsync(string title, string message, string label,
        string? placeholder = null, string confirmLabel = "Confirm", bool danger = false)
    {
        var request = new ConfirmRequest
        {
            Title = title,
            Message = message,
            ConfirmLabel = confirmLabel,
            Danger = danger,
            InputLabel = label,
            InputPlaceholder = placeholder,
            Size = DialogSize.Medium,
        };

        // The answer is trimmed, so "  12 " comes back as "12"; Cancel returns null and never an
        // empty string.
        return await AskAsync(request) ? request.Input.Trim() : null;
    }

    /// <summary>
    /// Confirms a dangerous act only once the given word has been typed.
    /// </summary>
    public Task<bool> ConfirmTypedAsync(string title, string message, string word, string confirmLabel)
        => AskAsync(new ConfirmRequest
        {
            Title = title,
            Message = message,
            ConfirmLabel = confirmLabel,
            Danger = true,
            Size = DialogSize.Medium,
            InputLabel = $"Type {word} to continue",
            RequiredText = word,
        });

    /// <summary>
    /// Confirms an act that needs a staff member's agreement — who, and their PIN.
    /// Returns the chosen person's id and the PIN as typed, or null for Cancel.
    /// </summary>
    public async Task<(long PersonId, string Pin)?> ApproveAsync(
        string message, IReadOnlyList<ApprovalPerson> people, string? error = null)
    {
        var request = new ConfirmRequest
        {
            Title = "Approval needed",
            Message = people.Count == 0
                ? $"{message} Nobody who may approve this has set a PIN yet."
                : message,
            ConfirmLabel = "Approve",
            People = people,
            Error = error,
            Size = DialogSize.Medium,
        };
        // The first person is picked up front so the list opens with a choice made; with nobody
        // listed it stays null and Approve stays unusable.
        request.Person = people.FirstOrDefault();

        // A confirm without a chosen person still counts as Cancel, so callers never get an id of
        // zero.
        return await AskAsync(request) && request.Person is { } person
            ? (person.Id, request.Pin)
            : null;
    }

    public Task<bool> ConfirmAsync(ConfirmRequest request) => AskAsync(request);

    private async Task<bool> AskAsync(ConfirmRequest request)
    {
        // An open prompt is cancelled before the next one is shown.
        Current?.CancelCommand.Execute(null);

        Current = request;
        try
        {
            return await request.Answer;
        }
        finally
        {
            // Only clear our own prompt: if a newer request replaced this one, clearing here would
            // hide the newer prompt.
            if (ReferenceEquals(Current, request))
            {
                Current = null;
            }
        }
    }
}

/// <summary>
/// One prompt as the overlay presents it.
/// </summary>
public sealed partial class ConfirmRequest : ObservableObject
{
    /// <summary>
    /// Continuations run asynchronously so that setting the answer from a button command does not
    /// run the caller's follow-up code inside the command.
    /// </summary>
    private readonly TaskCompletionSource<bool> _answer = new(TaskCreationOptions.RunContinuationsAsynchronously);

    public required string Title { get; init; }
    public required string Message { get; init; }
    public bool Danger { get; init; }

    /// <summary>
    /// How wide the box is shown; see <see cref="MaxWidth"/>.
    /// </summary>
    public DialogSize Size { get; init; }

    /// <summary>
    /// The width for <see cref="Size"/>.
    /// </summary>
    public double MaxWidth => Size switch
    {
        DialogSize.Medium => 560,
        DialogSize.Large => 760,
        DialogSize.ExtraLarge => 980,
        _ => 400,
    };

    /// <summary>
    /// Danger wins over approval for the icon, so a dangerous approval shows the warning triangle.
    /// </summary>
    public string Icon => Danger ? "triangle-alert" : People != null ? "shield-check" : "circle-help";
    public string ConfirmLabel { get; init; } = "Confirm";

    /// <summary>The cancel button's text.</summary>
    public string CancelLabel { get; init; } = "Cancel";

    /// <summary>When set, the prompt asks for text or a figure first, in this box.</summary>
    public string? InputLabel { get; init; }
    public string? InputPlaceholder { get; init; }

    /// <summary>
    /// Text the worker must type exactly before the confirm button becomes usable.
    /// </summary>
    public string? RequiredText { get; init; }

    public bool HasInput => InputLabel != null;

    /// <summary>
    /// The people the approval is drawn from.
    /// </summary>
    public IReadOnlyList<ApprovalPerson>? People { get; init; }
    public bool HasPeople => People is { Count: > 0 };

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(ConfirmCommand))]
    private string _input = string.Empty;
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(ConfirmCommand))]
    private ApprovalPerson? _person;

    /// <summary>The PIN as typed.</summary>
    public string Pin
    {
        get => _pin;
        // Pin is not an observable property, so the confirm check is refreshed by hand on every
        // change.
        set { _pin = value; ConfirmCommand.NotifyCanExecuteChanged(); }
    }
    private string _pin = string.Empty;

    /// <summary>
    /// Why the last attempt was refused, if any.
    /// </summary>
    public string? Error { get; init; }
    public bool HasError => !string.IsNullOrEmpty(Error);

    /// <summary>True to confirm, false to cancel.</summary>
    public Task<bool> Answer => _answer.Task;

    [RelayCommand(CanExecute = nameof(CanConfirm))]
    private void Confirm() => _answer.TrySetResult(true);

    /// <summary>
    /// Typed input has to be there (or match the required word), and an approval needs a
    /// person and a PIN of at least four characters.
    /// </summary>
    private bool CanConfirm()
    {
        // A required word must match exactly, case and spaces included; plain input only needs
        // something other than whitespace.
        if (HasInput && (RequiredText != null
            ? Input != RequiredText
            : Input.Trim().Length == 0))
        {
            return false;
        }

        // Approval needs both a person and a PIN of four or more characters; prompts without a
        // people list skip this check.
        return People == null || (Person != null && Pin.Length >= 4);
    }

    [RelayCommand]
    private void Cancel() => _answer.TrySetResult(false);
}

/// <summary>A person an approval can be asked from, shown by name rather than by id.</summary>
public sealed record ApprovalPerson(long Id, string Name, string Role)
{
    public string Label => $"{Name} ({Role})";
}

/// <summary>One entry of a fixed pick-list in a prompt — a value and its words.</summary>
public sealed record DisplayChoice(string Value, string Label);
