using System.IO;
using QuavaRix.Core;
using QuavaRix.Desktop.Services;
using QuavaRix.Desktop.ViewModels.Admin;
using QuavaRix.Domain.Access;
using QuavaRix.Domain.Parties;
using QuavaRix.Interop.Export;
using QuavaRix.Interop.Import;
using QuavaRix.Interop.Xlsx;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Data.Sqlite;

namespace QuavaRix.Desktop.ViewModels.Import;

/// <summary>Imports products, customers and suppliers from Excel.</summary>
/// <param>entity — <c>products</c> (default), <c>customers</c>, or <c>suppliers</c></param>
[Page("importExcel")]
public sealed partial class ImportViewModel : SystemPageViewModel
{
    private readonly IFileDialogs _files;

    /// <summary>Which list is being imported.</summary>
    public const string EntityParam = "entity";

    private ImportPreview<ProductImport>? _products;
    private ImportPreview<CustomerForm>? _customers;
    private ImportPreview<SupplierForm>? _suppliers;

    [ObservableProperty] private string? _error;
    /// <summary>
    /// Working drives both button captions and the enabled state of the file and commit commands.
    /// It is set to true around every background read or commit.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(ChooseLabel), nameof(CommitLabel))]
    [NotifyCanExecuteChangedFor(nameof(CommitCommand), nameof(ChooseFileCommand), nameof(DownloadTemplateCommand))]
    private bool _working;
    [ObservableProperty] private string? _fileName;
    [ObservableProperty] private IReadOnlyList<ImportRow> _rows;
    [ObservableProperty] private IReadOnlyList<string> _fileErrors;
    [ObservableProperty] private ImportResult? _result;

    public ImportViewModel(AppServices app, SystemBackend backend, IFileDialogs files)
        : base(app, backend)
    {
        _files = files;
        _rows = [];
        _fileErrors = [];
    }

    /// <summary>Which import this page is for, read from <c>entity</c>. An unknown value is an ordinary product import.</summary>
    public ImportEntity Entity => Param(EntityParam) switch
    {
        "customers" or "customer" => ImportEntity.Customer,
        "suppliers" or "supplier" => ImportEntity.Supplier,
        _ => ImportEntity.Product,
    };

    public override string Title => ImportTexts.Title(Entity);

    /// <summary>
    /// FileName is null before a file is read and after Reset, so the subtitle is null then despite
    /// the non-null return type.
    /// </summary>
    public override string Subtitle => FileName!;

    public override string Icon => "upload";

    /// <summary>
    /// The permission depends on the route parameter. A customer or supplier page needs that
    /// party's permission rather than the product one.
    /// </summary>
    protected override string? RequiredAction => Entity switch
    {
        ImportEntity.Customer => "manageCustomers",
        ImportEntity.Supplier => "manageSuppliers",
        _ => "manageProducts",
    };

    // ── What stage the page is at, for the view to pick ───────────

    /// <summary>Nothing chosen yet — the entry state offering the template and the Excel upload.</summary>
    public bool IsStart => !HasPreview && Result is null;

    /// <summary>A file has been read and is on the page.</summary>
    public bool HasPreview => _products is not null || _customers is not null || _suppliers is not null;

    /// <summary>The file read, so there is something to review and import.</summary>
    public bool IsPreview => HasPreview && Result is null && FileErrors.Count == 0;

    /// <summary>The file could not be read at all — a format error, not a validation one.</summary>
    public bool IsFileError => HasPreview && Result is null && FileErrors.Count > 0;

    /// <summary>The import has run — show what it did.</summary>
    public bool IsDone => Result is not null;

    /// <summary>The commit control is relevant only with something to import.</summary>
    public bool ShowCommit => HasPreview && Result is null;

    // ── Counts, of the current entity ─────────────────────────────

    public int NewCount => _products?.NewCount ?? _customers?.NewCount ?? _suppliers?.NewCount ?? 0;
    /// <summary>
    /// Each count falls through the three previews in the same order, so it belongs to whichever
    /// entity is loaded. With none loaded it is 0.
    /// </summary>
    public int DuplicateCount => _products?.DuplicateCount ?? _customers?.DuplicateCount ?? _suppliers?.DuplicateCount ?? 0;
    public int ErrorCount => _products?.ErrorCount ?? _customers?.ErrorCount ?? _suppliers?.ErrorCount ?? 0;

    public string NewText => $"{NewCount} new";
    public string DuplicateText => $"{DuplicateCount} already exist";
    public string ErrorText => $"{ErrorCount} cannot be imported";

    /// <summary>Shown only when there is something to decide about.</summary>
    public bool HasDuplicates => DuplicateCount > 0;

    /// <summary>A validation message, because unlike a duplicate a row in this state cannot be imported at all.</summary>
    public bool HasErrors => ErrorCount > 0;

    /// <summary>Warning shown when nothing is imported by default but there is a choice to make.</summary>
    public string? UndecidedBanner =>
        _products?.UndecidedBanner ?? _customers?.UndecidedBanner ?? _suppliers?.UndecidedBanner;

    /// <summary>What the commit control says, reflecting what will happen when pressed.</summary>
    public string CommitLabel =>
        Working && HasPreview ? "Importing…"
        : (_products?.CommitLabel ?? _customers?.CommitLabel ?? _suppliers?.CommitLabel ?? "Nothing to import");

    /// <summary>
    /// The commit is allowed only while no read or commit is running and the loaded preview says it
    /// can commit. With no preview it is false.
    /// </summary>
    public bool CanCommitNow =>
        !Working && (_products?.CanCommit ?? _customers?.CanCommit ?? _suppliers?.CanCommit ?? false);

    public string ChooseLabel => Working ? "Reading…" : "Choose Excel file";

    /// <summary>Rules the user needs before they import.</summary>
    public IReadOnlyList<string> Notes => ImportTexts.Notes(Entity);

    // ── Result ──────────────────────────────────────────

    public string ResultTitle => Result?.Title ?? string.Empty;
    public bool ResultHasFailures => Result?.HasFailures ?? false;

    public string AddedText => $"{Result?.Inserted ?? 0} added";
    public string UpdatedText => $"{Result?.Updated ?? 0} updated";
    public string SkippedText => $"{Result?.Skipped ?? 0} left alone";
    public string FailedText => $"{Result?.Failed ?? 0} not imported";

    public bool HasUpdated => Result?.Updated > 0;
    public bool HasSkipped => Result?.Skipped > 0;
    public bool HasFailed => Result?.Failed > 0;

    // ── Loading ─────────────────────────────────────────────

    protected override Task LoadPageAsync()
    {
        // The captions depend on the entity from the route, so they are raised on load.
        OnPropertyChanged(nameof(Title));
        OnPropertyChanged(nameof(Notes));

        Refresh();
        return Task.CompletedTask;
    }

    private void Refresh()
    {
        // Every status reads its own preview, so swapping the count logic per
        // entity keeps the rest untouched.
        Rows = _products is not null
            ? RowsOf(_products, p => p.Name)
            : _customers is not null
                ? RowsOf(_customers, c => c.Name)
                : _suppliers is not null
                    ? RowsOf(_suppliers, s => s.CompanyName)
                    : [];

        FileErrors = _products?.FileErrors ?? _customers?.FileErrors ?? _suppliers?.FileErrors ?? [];

        // Every derived property reads the preview fields directly, not through generated setters.
        // Each one has to be raised here, or the view keeps stale values after the previews
        // change.
        foreach (var name in new[]
        {
            nameof(IsStart), nameof(HasPreview), nameof(ShowCommit), nameof(IsPreview),
            nameof(IsFileError), nameof(IsDone),
            nameof(NewCount), nameof(DuplicateCount), nameof(ErrorCount),
            nameof(NewText), nameof(DuplicateText), nameof(ErrorText),
            nameof(HasDuplicates), nameof(HasErrors),
            nameof(UndecidedBanner), nameof(CommitLabel), nameof(CanCommitNow),
            nameof(ResultTitle), nameof(ResultHasFailures),
            nameof(AddedText), nameof(UpdatedText), nameof(SkippedText), nameof(FailedText),
            nameof(HasUpdated), nameof(HasSkipped), nameof(HasFailed),
            nameof(Subtitle),
        })
        {
            OnPropertyChanged(name);
        }

        // CanCommitNow depends on the preview as well as on Working. A change to the preview alone
        // would not otherwise requery the command.
        CommitCommand.NotifyCanExecuteChanged();
    }

    /// <summary>The rows of any preview, from whatever it holds and a way of naming it.</summary>
    private List<ImportRow> RowsOf<T>(ImportPreview<T> preview, Func<T, string> title) where T : class =>
        preview.Rows
            .Select(r => new ImportRow(this, r.ExcelRow,
                ImportTexts.RowTitle(r.ExcelRow, r.Model is null ? null : title(r.Model), r.Model is not null),
                r.Status, r.DuplicateReason, r.Issues, r.Action))
            .ToList();

    // ── Deciding about a row ────────────────────────────────

    /// <summary>A duplicate is decided by its Excel row number — the identity the user sees in the table.</summary>
    internal void Decide(int excelRow, DuplicateAction action)
    {
        // Only the preview for the current entity is non-null, so the other two assignments stay
        // null. The preview is replaced rather than changed, so the commit uses the version that
        // holds the decision.
        _products = _products?.WithAction(excelRow, action);
        _customers = _customers?.WithAction(excelRow, action);
        _suppliers = _suppliers?.WithAction(excelRow, action);

        // The row view models are updated in place rather than rebuilt through Refresh. This keeps
        // the table's existing items while the preview is swapped underneath.
        foreach (var row in Rows.Where(r => r.ExcelRow == excelRow))
        {
            row.Action = action;
        }

        // Deciding about a row changes only what the commit will do. The new, duplicate and error
        // counts stay the same, so only the banner, the label and the command state are raised
        // again.
        RefreshCounts();
    }

    [RelayCommand]
    private void SkipAll() => All(DuplicateAction.Skip);

    [RelayCommand]
    private void UpdateAll() => All(DuplicateAction.Update);

    private void All(DuplicateAction action)
    {
        // Every duplicate gets the same action, whatever was decided for it earlier, row by row.
        _products = _products?.WithAllDuplicates(action);
        _customers = _customers?.WithAllDuplicates(action);
        _suppliers = _suppliers?.WithAllDuplicates(action);

        foreach (var row in Rows.Where(r => r.IsDuplicate))
        {
            row.Action = action;
        }

        RefreshCounts();
    }

    private void RefreshCounts()
    {
        OnPropertyChanged(nameof(UndecidedBanner));
        OnPropertyChanged(nameof(CommitLabel));
        OnPropertyChanged(nameof(CanCommitNow));
        CommitCommand.NotifyCanExecuteChanged();
    }

    // ── File ────────────────────────────────────────────────

    private bool NotWorking() => !Working;

    [RelayCommand(CanExecute = nameof(NotWorking))]
    private async Task DownloadTemplate()
    {
        // The template is built before the dialog opens, and it is discarded if the user cancels.
        var (workbook, name) = Backend.Import.Template(Entity);
        var path = _files.SaveFile("Save Excel Report", name, "Excel workbook (*.xlsx)|*.xlsx");
        if (path is null)
        {
            return;
        }

        try
        {
            // Writing the workbook happens off the UI thread. Only IO and access failures are
            // caught here; anything else from Save propagates.
            await Off(() => ExcelFiles.Save(workbook, path));
            App.Toasts.Success("Template saved", "Done");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Error = "Could not save the template: " + ex.Message;
        }
    }

    [RelayCommand(CanExecute = nameof(NotWorking))]
    private async Task ChooseFile()
    {
        var path = _files.OpenFile("Choose an Excel file", "Excel workbook (*.xlsx)|*.xlsx");
        if (path is null)
        {
            return;
        }

        await PreviewAsync(Path.GetFileName(path), () => File.ReadAllBytes(path));
    }

    /// <summary>
    /// Reads a file and puts its preview in its place, off the UI thread.
    /// </summary>
    public async Task PreviewAsync(string fileName, Func<byte[]> read)
    {
        Working = true;
        Error = null;
        try
        {
            // Each entity reads its own columns and duplicate rule; everything else
            // about the page is the same.
            var import = Backend.Import;
            switch (Entity)
            {
                case ImportEntity.Customer:
                    // read() is called inside Off, so the file bytes are loaded off the UI thread
                    // together with parsing.
                    _customers = await Off(() => import.PreviewCustomers(fileName, read()));
                    break;
                case ImportEntity.Supplier:
                    _suppliers = await Off(() => import.PreviewSuppliers(fileName, read()));
                    break;
                default:
                    // Entity falls back to products for any unknown route value, so this branch
                    // also covers a missing or misspelled parameter.
                    _products = await Off(() => import.PreviewProducts(fileName, read()));
                    break;
            }

            // FileName and Result are set only after the preview call returns. If the read throws,
            // the page keeps the earlier file name and any earlier result.
            FileName = fileName;
            // Clearing Result moves the page from its done state back to the preview or file-error
            // state. IsPreview, IsFileError and ShowCommit all require Result to be null.
            Result = null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException
            or DomainException or SqliteException)
        {
            Error = "Could not read the file: " + ex.Message;
        }
        finally
        {
            // Clearing Working before Refresh lets CommitLabel, ChooseLabel and CanCommitNow be
            // re-evaluated in their idle state. The generated notifications fire for Working, but
            // the stage flags still need the full Refresh that follows.
            Working = false;
            // Refresh runs even when the read failed. Any preview already held is then redrawn
            // unchanged, with Error shown over it.
            Refresh();
        }
    }

    [RelayCommand]
    private void Reset()
    {
        // All three previews are cleared, not just the one for Entity. This makes HasPreview false
        // and returns the page to its start state.
        _products = null;
        _customers = null;
        _suppliers = null;
        FileName = null;
        Result = null;
        Error = null;
        Refresh();
    }

    // ── Commit ──────────────────────────────────────────────

    /// <summary>The commit is open only while the preview allows it.</summary>
    private bool CanCommit() => CanCommitNow;

    [RelayCommand(CanExecute = nameof(CanCommit))]
    private async Task Commit()
    {
        Working = true;
        Error = null;
        try
        {
            var (account, permissions) = Actor();
            var import = Backend.Import;

            // Each entity commits its own preview with its own matching rule; this page
            // only knows the three shapes.
            Result = _products is { } products
                ? await Off(() => import.CommitProducts(account, permissions, products))
                : _customers is { } customers
                    ? await Off(() => import.CommitCustomers(account, permissions, customers))
                    : _suppliers is { } suppliers
                        ? await Off(() => import.CommitSuppliers(account, permissions, suppliers))
                        : null;
        }
        catch (Exception ex) when (ex is DomainException or IOException or InvalidOperationException or SqliteException)
        {
            Error = "Import failed: " + ex.Message;
        }
        finally
        {
            Working = false;
            Refresh();
        }
    }

    [RelayCommand]
    private Task Close() => App.Navigator.CanGoBack ? App.Navigator.BackAsync() : Task.CompletedTask;
}
