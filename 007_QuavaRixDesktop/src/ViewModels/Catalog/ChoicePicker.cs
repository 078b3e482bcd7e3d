/*
 * A view model for picking one string from a fixed list, narrowing it with a search query, or
 * typing a value of its own, with the outcome reported through the picked callback (null when
 * clearing). The constructor stores the options and callbacks, opens in custom mode when the
 * current value is not listed, and builds the rows. Every query change rebuilds Rows in Refresh,
 * which also places the highlight. HandleKey moves that highlight, and Enter chooses the
 * highlighted row, saves custom text, or switches to typing. _highlight is shared by Refresh,
 * HandleKey and Highlighted, and it must be set through Highlight so the row flags and the
 * Highlighted notification stay in step.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;
using QuavaRix.Desktop.Support;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace QuavaRix.Desktop.ViewModels.Catalog;

public sealed partial class ChoicePicker : ObservableObject
{
    // The full list, unfiltered.
    private readonly IReadOnlyList<string> _options;
    /// <summary>
    /// Maps an option to its display text. When this is null, every row shows only its value.
    /// </summary>
    private readonly System.Func<string, string?>? _describe;
    /// <summary>
    /// Optional, and run only by the Close command.
    /// </summary>
    private readonly System.Action? _closed;

    public ChoicePicker(string title, string icon, string searchHint, IReadOnlyList<string> options,
                        string current, System.Func<string, string?>? describe, System.Action<string?> picked,
                        System.Action? closed = null)
    {
        _closed = closed;
        Title = title;
        Icon = icon;
        SearchHint = searchHint;
        _options = options;
        _describe = describe;
        Current = current;
        Picked = picked;

        // A value that is not among the options opens as editable text.
        if (!string.IsNullOrEmpty(current) && !options.Contains(current))
        {
            CustomMode = true;
            CustomText = current;
        }

        // The list is present on the first frame.
        Refresh();
    }

    public string Title { get; }
    public string Icon { get; }
    public string SearchHint { get; }
    public string Current { get; }
    private System.Action<string?> Picked { get; }

    public bool CanClear => !string.IsNullOrEmpty(Current);

    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsListMode))]
    private bool _customMode;

    [ObservableProperty] private string _customText = string.Empty;

    [ObservableProperty] private string _query = string.Empty;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(NothingMatches))]
    private IReadOnlyList<ChoiceOption> _rows = System.Array.Empty<ChoiceOption>();

    public bool IsListMode => !CustomMode;
    public bool NothingMatches => Rows.Count == 0;
    public bool HasQuery => Query.Length > 0;

    partial void OnQueryChanged(string value)
    {
        OnPropertyChanged(nameof(HasQuery));
        Refresh();
    }

    private void Refresh()
    {
        // Trimming and lowercasing make the match case-blind, so the query " Re " becomes "re" and
        // matches both "Red" and "green".
        string q = Query.Trim().ToLowerInvariant();

        // Typing keeps only the options whose value or description contains
        // the query, in their original order.
        IReadOnlyList<string> matched = q.Length == 0
            ? _options
            : _options.Where(o => o.ToLowerInvariant().Contains(q) ||
                                  (Describe(o)?.ToLowerInvariant().Contains(q) == true)).ToList();

        // Index is the position in the filtered list, not the original one, and Highlight compares
        // against it. A description is kept only when it differs from the value.
        Rows = matched.Select((o, i) =>
        {
            string? display = Describe(o);
            return new ChoiceOption(o, display != null && display != o ? display : null,
                                    o == Current, i);
        }).ToList();

        // No query: the list sits on the current value; with one, the first
        // match is what Enter takes.
        ChoiceOption? current = Rows.FirstOrDefault(r => r.IsCurrent);
        // With options A, B, C, current B and no query, the highlight goes to 1. With a query it
        // goes to 0, even when no rows matched, and Highlighted is then null.
        Highlight(q.Length == 0 && current is not null ? current.Index : 0);
    }

    private string? Describe(string option) => _describe?.Invoke(option);

    [RelayCommand]
    public void Choose(ChoiceOption? option)
    {
        if (option is null) return;
        // An IsOther row switches to editable text instead of reporting a value.
        if (option.IsOther) CustomMode = true;
        else Picked(option.Value);
    }

    [RelayCommand]
    private void ClearValue() => Picked(null);

    [RelayCommand] private void ClearQuery() => Query = string.Empty;

    // Reversible, and the text is pre-filled from the search so a value that is
    // not listed is not retyped.
    [RelayCommand]
    private void WriteYourself()
    {
        CustomMode = true;
        if (CustomText.Length == 0) CustomText = Query.Trim();
    }

    [RelayCommand] private void BackToList() => CustomMode = false;

    [RelayCommand]
    private void Close() => _closed?.Invoke();

    [RelayCommand]
    public void SaveCustom()
    {
        string text = CustomText.Trim();
        // Blank or whitespace-only text reports nothing.
        if (text.Length > 0) Picked(text);
    }

    // Keys while the picker owns the screen.
    public bool HandleKey(Key key, ModifierKeys modifiers)
    {
        // Any modifier leaves the key unhandled, so Shift+Down is left for other handlers.
        if (modifiers != ModifierKeys.None) return false;

        if (CustomMode)
        {
            // Only Enter is taken in custom mode, so the arrow keys stay with the text box.
            if (key == Key.Enter) { SaveCustom(); return true; }
            return false;
        }

        switch (key)
        {
            case Key.Down:
                // Clamped at the last row: with 3 rows and the highlight at 2, Min(2, 3) keeps it
                // at 2.
                if (Rows.Count > 0) { Highlight(System.Math.Min(Rows.Count - 1, _highlight + 1)); return true; }
                break;
            case Key.Up:
                if (Rows.Count > 0) { Highlight(System.Math.Max(0, _highlight - 1)); return true; }
                break;
            case Key.Enter:
                // Nothing matched: switch to typing the value.
                if (NothingMatches) { WriteYourself(); return true; }
                if (_highlight >= 0 && _highlight < Rows.Count) { Choose(Rows[_highlight]); return true; }
                break;
        }
        return false;
    }

    public ChoiceOption? Highlighted =>
        _highlight >= 0 && _highlight < Rows.Count ? Rows[_highlight] : null;

    private void Highlight(int index)
    {
        _highlight = index;
        // An out-of-range index leaves no row highlighted.
        foreach (var row in Rows) row.IsHighlighted = row.Index == index;
        OnPropertyChanged(nameof(Highlighted));
    }

    /// <summary>
    /// Starts at 0, and the constructor's Refresh replaces it.
    /// </summary>
    private int _highlight;
}
