using System.Collections.Generic;
using System.Linq;
using QuavaRix.Interop.Import;
using CommunityToolkit.Mvvm.ComponentModel;

namespace QuavaRix.Desktop.ViewModels.Import;

/// <summary>
/// Read-model over one prepared import row. Its <see cref="RowStatus"/>
/// picks the status icon and tone; <see cref="Action"/> is what the user
/// chooses for a duplicate (Skip/Update). The page viewmodel owns the
/// choices; this only mirrors one.
/// </summary>
public sealed partial class ImportRow : ObservableObject
{
    private readonly ImportViewModel _page;

    /// <summary>
    /// A duplicate's current choice, or null while none has been made.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsSkip), nameof(IsUpdate))]
    private DuplicateAction? _action;

    public ImportRow(
        ImportViewModel page,
        int excelRow,
        string title,
        RowStatus status,
        string duplicateReason,
        IReadOnlyList<ImportIssue> issues,
        DuplicateAction? action)
    {
        _page = page;
        ExcelRow = excelRow;
        Title = title;
        Status = status;
        DuplicateReason = duplicateReason;
        // Issues are copied into immutable lines once, so the grid never sees later changes to the
        // source list.
        Issues = issues.Select(i => new ImportIssueLine(i.Message, i.Fatal)).ToList();
        // Set through the field so construction raises no change notifications.
        _action = action;
    }

    public int ExcelRow { get; }

    public string Title { get; }

    public RowStatus Status { get; }
    public string DuplicateReason { get; }
    public IReadOnlyList<ImportIssueLine> Issues { get; }

    /// <summary>
    /// Only duplicates show the Skip/Update choice; for other rows Action stays as passed in.
    /// </summary>
    public bool IsDuplicate => Status == RowStatus.Duplicate;

    /// <summary>
    /// Glyph for the row's status: success, duplicate and invalid each
    /// have one.
    /// </summary>
    public string Glyph => Status switch
    {
        RowStatus.NewRecord => "plus",
        RowStatus.Duplicate => "refresh-cw",
        _ => "triangle-alert",
    };

    /// <summary>
    /// Tone name for the status icon.
    /// </summary>
    public string Tone => Status switch
    {
        RowStatus.NewRecord => "success",
        RowStatus.Duplicate => "warning",
        _ => "danger",
    };

    public bool IsSkip
    {
        get => Action == DuplicateAction.Skip;
        // Only a true value acts, so the radio pair's unchecking of the other option is ignored.
        // The page records the choice and is expected to push it back through Action; the row
        // never sets Action itself.
        set { if (value) _page.Decide(ExcelRow, DuplicateAction.Skip); }
    }

    public bool IsUpdate
    {
        get => Action == DuplicateAction.Update;
        set { if (value) _page.Decide(ExcelRow, DuplicateAction.Update); }
    }
}
