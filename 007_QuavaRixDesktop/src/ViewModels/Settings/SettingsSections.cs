/*
 * Backs three settings tabs with view models that wrap SettingField values taken from a
 * SettingsViewModel page. LogoPicker copies a chosen image into a branding folder, stores the
 * copy's path in its field, and re-raises its derived properties whenever that field changes.
 * PrintingSection loads Urdu coverage and then the printer list on thread-pool tasks. It builds
 * picker options that keep a saved but unlisted printer, and writes the picked name back to the
 * Printer field, which in turn refreshes the auto-print state. StockSection only holds two
 * threshold fields.
 */
using System.IO;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using QuavaRix.Printing.Printers;
using QuavaRix.Core;
using QuavaRix.Desktop.Startup;
using QuavaRix.Desktop.ViewModels.Admin;
using QuavaRix.Domain.Urdu;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace QuavaRix.Desktop.ViewModels.Settings;

/// <summary>The shop logo shown on receipts and the sidebar: upload an image or fall back to the default QuavaRix logo.</summary>
public sealed partial class LogoPicker : ObservableObject
{
    /// <summary>
    /// 3 × 1024 × 1024 = 3,145,728 bytes. Adopt rejects only files strictly larger than this, so a
    /// file of exactly this size is accepted.
    /// </summary>
    public const long MaxBytes = 3 * 1024 * 1024;

    private readonly IFileDialogs _files;
    private readonly string _brandingFolder;

    [ObservableProperty] private string? _error;
    [ObservableProperty] private bool _busy;

    public LogoPicker(SettingField field, IFileDialogs files, string brandingFolder)
    {
        Field = field;
        _files = files;
        _brandingFolder = brandingFolder;
        // Any property change on the field re-raises all four derived properties. Bindings to
        // HasLogo, Heading, UploadLabel and Preview therefore refresh after Adopt or Remove sets
        // Text.
        field.PropertyChanged += (_, _) => Changed();
    }

    public SettingField Field { get; }
    /// <summary>
    /// The trimmed path must be non-blank and the file must exist now. A setting that points at a
    /// deleted file counts as no logo, so the default is shown.
    /// </summary>
    public bool HasLogo => Field.Text.Trim().Length > 0 && File.Exists(Field.Text.Trim());
    public string Heading => HasLogo ? "Your shop logo" : "Using the default QuavaRix logo";
    public string UploadLabel => HasLogo ? "Change logo" : "Upload logo";

    public ImageSource Preview
    {
        get
        {
            // Preview builds a new bitmap on every read. Any of the caught failures falls through
            // to the bundled logo, so a broken file never leaves the preview empty.
            if (HasLogo)
            {
                try
                {
                    var image = new BitmapImage();
                    image.BeginInit();
                    image.CacheOption = BitmapCacheOption.OnLoad; // release the file lock once decoded
                    // The logo is always copied to the same shop_logo path. Skipping the image
                    // cache makes an overwritten file decode again rather than reuse the earlier
                    // bitmap for that URI.
                    image.CreateOptions = BitmapCreateOptions.IgnoreImageCache;
                    image.UriSource = new Uri(Field.Text.Trim(), UriKind.Absolute);
                    image.EndInit();
                    // Freezing makes the bitmap read-only and usable from threads other than the
                    // one that created it.
                    image.Freeze();
                    return image;
                }
                catch (Exception e) when (e is IOException or NotSupportedException or UriFormatException or InvalidOperationException)
                {
                    AppLog.Warn("The shop logo could not be shown (" + e.GetType().Name + ").");
                }
            }

            return new BitmapImage(new Uri("pack://application:,,,/QuavaRix;component/Assets/Images/logo.png"));
        }
    }

    private void Changed()
    {
        OnPropertyChanged(nameof(HasLogo));
        OnPropertyChanged(nameof(Heading));
        OnPropertyChanged(nameof(UploadLabel));
        OnPropertyChanged(nameof(Preview));
    }

    [RelayCommand]
    private void Upload()
    {
        // Error is cleared before the dialog opens, so cancelling it also removes an earlier
        // message.
        Error = null;
        var picked = _files.OpenFile("Choose your shop logo", "Logo image (*.png;*.jpg;*.jpeg)|*.png;*.jpg;*.jpeg");
        if (picked is null)
        {
            return;
        }

        // Busy is raised only around the copy. The finally block resets it even if Adopt throws a
        // type it does not catch.
        Busy = true;
        try
        {
            Error = Adopt(picked);
        }
        finally
        {
            Busy = false;
        }
    }

    /// <summary>Copies a chosen image into the app folder and points the setting at the copy; returns the problem, or null.</summary>
    public string? Adopt(string picked)
    {
        try
        {
            // The size check runs before anything is touched, so a rejected file leaves the old
            // copy and the setting as they were. A missing file throws FileNotFoundException, an
            // IOException, and ends up in the catch below.
            if (new FileInfo(picked).Length > MaxBytes)
            {
                return "That file is over 3 MB. Please use a smaller logo image.";
            }

            Directory.CreateDirectory(_brandingFolder);
            // The file name is fixed and only the extension follows the pick. For example,
            // C:\pics\Logo.JPG becomes shop_logo.JPG in the branding folder.
            var destination = Path.Combine(_brandingFolder, "shop_logo" + Path.GetExtension(picked));
            foreach (var extension in new[] { ".png", ".jpg", ".jpeg" })
            {
                var candidate = Path.Combine(_brandingFolder, "shop_logo" + extension);
                // Older copies with another extension are removed so one logo remains. Example:
                // shop_logo.png exists and a .jpg is picked, so the .png is deleted and
                // shop_logo.jpg is written. The path comparison ignores case, so shop_logo.jpg is
                // kept when the destination is shop_logo.JPG, because it is the file being
                // overwritten.
                if (File.Exists(candidate) && !string.Equals(Path.GetFullPath(candidate), Path.GetFullPath(destination), StringComparison.OrdinalIgnoreCase))
                {
                    try
                    {
                        File.Delete(candidate);
                    }
                    catch (Exception e) when (e is IOException or UnauthorizedAccessException)
                    {
                        // A locked old logo is left behind; the setting points at the new copy below.
                    }
                }
            }

            // Overwriting lets a second upload with the same extension replace the earlier copy in
            // place.
            File.Copy(picked, destination, overwrite: true);
            Field.Text = destination;
            return null;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            AppLog.Warn("The shop logo could not be copied (" + e.GetType().Name + ").");
            return "Could not read that file. Please try another image.";
        }
    }

    [RelayCommand]
    private void Remove()
    {
        // The copied file stays in the branding folder; only the setting is cleared.
        Field.Text = string.Empty; // falls back to the bundled QuavaRix logo
        Error = null;
    }
}

/// <summary>A printer offered in the Printing picker. A printer saved earlier that is not listed now shows up too, marked offline.</summary>
public sealed record PrinterOption(string Name, bool IsDefault, bool IsAvailable, bool IsSavedOffline)
{
    /// <summary>
    /// ToString returns this label, so a picker that shows the record itself displays the
    /// "(offline)" suffix.
    /// </summary>
    public string Label => IsSavedOffline ? Name + " (offline)" : Name;

    public override string ToString() => Label;
}

/// <summary>The dedicated Printing tab: pick the receipt printer from detected Windows printers, with a real Auto Print switch.</summary>
public sealed partial class PrintingSection : ObservableObject
{
    private readonly SettingsViewModel _page;
    /// <summary>
    /// Set while Build assigns Options and Selected, so OnSelectedChanged does not write that
    /// programmatic selection back into the Printer field.
    /// </summary>
    private bool _loading;

    /// <summary>
    /// Starting true keeps both NoneFound and ShowPicker false until the first detection finishes.
    /// </summary>
    [ObservableProperty] private bool _detecting = true;
    [ObservableProperty] private string? _detectError;
    [ObservableProperty] private IReadOnlyList<PrinterOption> _options = Array.Empty<PrinterOption>();
    [ObservableProperty] private PrinterOption? _selected;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(CanUseUrdu), nameof(UrduText), nameof(UrduOn))] private UrduCoverage? _urduCoverage;

    public PrintingSection(SettingsViewModel page)
    {
        _page = page;
        Printer = page.Field("thermal_printer_name", string.Empty);
        AutoPrint = page.Field("auto_print_receipt", "false");
        ReceiptLanguage = page.Field("receipt_language", "en");
        // Each field's changes re-raise the properties that read it. A printer change feeds
        // HasPrinter, AutoPrintOn and AutoPrintText.
        ReceiptLanguage.PropertyChanged += (_, _) => OnPropertyChanged(nameof(UrduOn));
        Printer.PropertyChanged += (_, _) => OnPrinterChanged();
        AutoPrint.PropertyChanged += (_, _) => OnPropertyChanged(nameof(AutoPrintOn));
    }

    public SettingField Printer { get; }
    public SettingField AutoPrint { get; }
    public SettingField ReceiptLanguage { get; }

    /// <summary>The toggle may only turn on once Urdu printing is available and every name has its Urdu.</summary>
    public bool CanUseUrdu => UrduReceipts.PrintingAvailable && UrduCoverage is { ReadyToPrint: true };
    /// <summary>
    /// A stored "ur" still reads as off while CanUseUrdu is false.
    /// </summary>
    public bool UrduOn => ReceiptLanguage.Text == "ur" && CanUseUrdu;

    public string UrduText => UrduCoverage is null
        ? "Checking your Urdu names…"
        : !UrduCoverage.ReadyToPrint
            ? "Add the Urdu first: open Urdu Names (System menu) and fill the receipt words and your shop's name, by hand or with the translation."
            : !UrduReceipts.PrintingAvailable
                ? $"Your Urdu names are ready ({UrduCoverage.Done} of {UrduCoverage.Total}). Printing slips in Urdu comes in the next update; this switch turns on then."
                : $"Every slip from the thermal printer prints in Urdu, right to left ({UrduCoverage.Done} of {UrduCoverage.Total} names in Urdu; a name without Urdu prints in English). Press Save Settings.";

    [RelayCommand]
    private void ToggleUrdu()
    {
        if (CanUseUrdu)
        {
            // Flips between "en" and "ur" only when Urdu is allowed; otherwise the stored value is
            // left as it is.
            ReceiptLanguage.Text = UrduOn ? "en" : "ur";
        }
    }

    public bool HasPrinter => Printer.Text.Trim().Length > 0;
    /// <summary>
    /// NoneFound and ShowPicker are computed, not observable, so DetectAsync raises them by hand
    /// around each change of Detecting.
    /// </summary>
    public bool NoneFound => !Detecting && Options.Count == 0;
    public bool ShowPicker => !Detecting && Options.Count > 0;
    /// <summary>
    /// Clearing the printer shows auto-print as off without changing the stored "true".
    /// </summary>
    public bool AutoPrintOn => AutoPrint.Text == "true" && HasPrinter;

    public string AutoPrintText => HasPrinter
        ? "The slip prints on this printer as soon as a sale is confirmed — no print dialog."
        : "Choose your receipt printer above first.";

    public string Note =>
        "Connect your 80mm thermal printer via USB (or network) and install its Windows driver — it will then appear in this list automatically. "
        + "With automatic printing on, every receipt goes straight to it; otherwise the print dialog opens so you can confirm before printing.";

    [RelayCommand]
    public async Task DetectAsync()
    {
        Detecting = true;
        DetectError = null;
        OnPropertyChanged(nameof(NoneFound));
        OnPropertyChanged(nameof(ShowPicker));

        IReadOnlyList<PrinterInfo> found = Array.Empty<PrinterInfo>();
        // Coverage is fetched only while it is null. After a success or a caught failure it is
        // set, so later detections do not query it again.
        if (UrduCoverage is null)
        {
            try
            {
                UrduCoverage = await Task.Run(_page.UrduCoverage);
            }
            catch (Exception e) when (e is InvalidOperationException or DomainException)
            {
                UrduCoverage = new UrduCoverage(0, 0, false, false); // checking is best-effort
            }
        }

        try
        {
            found = await Task.Run(() => (IReadOnlyList<PrinterInfo>)_page.Printers.List());
        }
        catch (Exception e) when (e is not OutOfMemoryException)
        {
            DetectError = "Could not list printers: " + e.Message;
        }

        Build(found);
        Detecting = false;
        OnPropertyChanged(nameof(NoneFound));
        OnPropertyChanged(nameof(ShowPicker));
    }

    private void Build(IReadOnlyList<PrinterInfo> found)
    {
        var saved = Printer.Text.Trim();
        var options = found.Select(p => new PrinterOption(p.Name, p.IsDefault, p.IsAvailable, IsSavedOffline: false)).ToList();
        // Names match exactly and case-sensitively. Example: saved "Counter" with detected
        // ["Office"] gives options Office and Counter (offline), and Counter is selected.
        if (saved.Length > 0 && options.All(o => o.Name != saved))
        {
            options.Add(new PrinterOption(saved, IsDefault: false, IsAvailable: false, IsSavedOffline: true));
        }

        _loading = true;
        Options = options;
        // A blank saved name selects nothing.
        Selected = options.FirstOrDefault(o => o.Name == saved);
        _loading = false;
    }

    private void OnPrinterChanged()
    {
        OnPropertyChanged(nameof(HasPrinter));
        OnPropertyChanged(nameof(AutoPrintOn));
        OnPropertyChanged(nameof(AutoPrintText));
    }

    partial void OnSelectedChanged(PrinterOption? value)
    {
        if (!_loading)
        {
            // Clearing the selection empties the printer setting.
            Printer.Text = value?.Name ?? string.Empty;
        }
    }

    [RelayCommand]
    private void ToggleAutoPrint()
    {
        if (HasPrinter)
        {
            AutoPrint.Text = AutoPrintOn ? "false" : "true";
        }

        // Raised even when nothing changed, so a bound switch clicked with no printer chosen
        // returns to off.
        OnPropertyChanged(nameof(AutoPrintOn));
    }
}

/// <summary>The Stock tab: low-stock line and the expiry-alert window.</summary>
public sealed class StockSection
{
    public StockSection(SettingsViewModel page)
    {
        // Both values are passed to the page as text, with "10" and "30" as their default texts.
        LowStock = page.Field("low_stock_threshold", "10");
        ExpiryDays = page.Field("expiry_alert_days", "30");
    }

    public SettingField LowStock { get; }
    public SettingField ExpiryDays { get; }
}
