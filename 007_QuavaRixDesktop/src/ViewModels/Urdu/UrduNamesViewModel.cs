/*
 * Backs the page where the shop's names get their Urdu, either typed in by hand or filled in by
 * the cloud translation service. OnLoadAsync reads every name, the shop name and any stored key,
 * then wraps the names in rows. `_rows` is the single source for everything else: Shown is a
 * filtered view of it, and ChangedCount, Coverage and the tab counts are recomputed from it
 * whenever a row's Urdu changes. Payment info fetched from the cloud fills in the guide text and
 * the WhatsApp link. ApplyKey checks a key and stores it. Translate first saves pending edits,
 * then sends only the names without Urdu in batches and reloads at the end.
 */
using System.Diagnostics;
using QuavaRix.Core;
using QuavaRix.Desktop.Services;
using QuavaRix.Desktop.Support;
using QuavaRix.Desktop.ViewModels.BackOffice;
using QuavaRix.Domain.Access;
using QuavaRix.Domain.Parties;
using QuavaRix.Domain.Settings;
using QuavaRix.Domain.Urdu;
using QuavaRix.Sync;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace QuavaRix.Desktop.ViewModels.Urdu;

/// <summary>
/// The printer's second language: every shop name printed on a thermal slip in
/// Urdu. The software itself stays English.
///
/// Two steps. The owner pays, sends the screenshot on WhatsApp, and gets a key
/// that works for this shop alone; with that key the shop's names are translated
/// into Urdu by the cloud service. Names can also be typed in by hand and saved.
/// </summary>
[Page("urduNames")]
public sealed partial class UrduNamesViewModel : BackOffice.BackOfficePage
{
    /// <summary>
    /// Key of the chip that shows every kind. Recount and Present compare against it, and Tab
    /// starts with it.
    /// </summary>
    public const string AllTab = "all";

    private readonly IUrduTranslationApi _cloud;
    /// <summary>
    /// Replaced on every load, and a fresh handler is attached to each new row at that time.
    /// </summary>
    private IReadOnlyList<UrduNameRow> _rows = [];
    /// <summary>
    /// Set on load. It feeds both the WhatsApp message and the coverage check.
    /// </summary>
    private string? _shopName;

    public UrduNamesViewModel(AppServices app, BackOfficeData data, IUrduTranslationApi cloud)
        : base(app, data)
    {
        _cloud = cloud;

        // The "All" chip starts selected to match Tab's initial value. One chip follows for each
        // kind, in UrduNameKind.All order, keyed by kind so Tab can be compared with a row's Kind.
        var tabs = new List<ChoiceChip> { new(AllTab, "All") { IsSelected = true } };
        tabs.AddRange(UrduNameKind.All.Select(k => new ChoiceChip(k.Kind, k.Label)));
        Tabs = [.. tabs];
    }

    public override string Title => "Urdu Names";
    public override string Subtitle => "Your shop's names in Urdu, for receipts printed in Urdu";
    public override string Icon => "languages";

    public IReadOnlyList<ChoiceChip> Tabs { get; }
    public bool CanEdit => Can("manageSettings");

    // ---- The guide, in Urdu, for the people this feature is for ----

    /// <summary>The page's title in Urdu.</summary>
    public string UrduTitle => "اردو رسید — اپنی دکان کے نام اردو میں";

    /// <summary>What the feature is, in one line.</summary>
    public string UrduIntro =>
        "سافٹ ویئر انگریزی میں ہی رہے گا۔ تھرمل پرنٹر پر نکلنے والی رسید، کھاتہ اور دوسری پرچیاں اردو میں چھپ سکیں گی۔ اس کے لیے آپ کی دکان کے سب نام — دوائیاں، کمپنیاں، گاہک، سپلائر، دکانیں اور رسید کے الفاظ — اردو میں ہونے چاہئیں۔";

    /// <summary>The five steps, in order.</summary>
    public IReadOnlyList<UrduStep> UrduSteps =>
        UrduStepTexts.Select((t, i) => new UrduStep((i + 1).ToString(System.Globalization.CultureInfo.InvariantCulture), t)).ToList();

    /// <summary>
    /// PriceText and UsesText are interpolated here, so the steps change once Payment arrives; that
    /// is why Payment also notifies UrduSteps. UrduSteps numbers these texts from 1 using invariant
    /// digits.
    /// </summary>
    private IReadOnlyList<string> UrduStepTexts =>
    [
        "اپنے کمپیوٹر کو انٹرنیٹ سے جوڑیں۔",
        $"«اکاؤنٹ نمبر حاصل کریں» پر کلک کریں اور دیے گئے اکاؤنٹ میں {PriceText} جمع کروائیں۔ اس کے بدلے آپ {UsesText} بار اپنا سارا ڈیٹا اردو میں ترجمہ کر سکیں گے۔",
        "رقم جمع کروا کر اس کا اسکرین شاٹ ہمارے واٹس ایپ نمبر پر بھیجیں۔ ہم آپ کو ایک کی (Key) بھیجیں گے جو صرف آپ کی دکان کے لیے کام کرے گی۔",
        "کی یہاں لکھ کر «کی لگائیں» پر کلک کریں، پھر «ترجمہ کریں» دبائیں۔ سب نام خود بخود اردو میں بھر جائیں گے۔",
        "ترجمہ مکمل ہونے کے بعد سیٹنگز ← پرنٹر میں اردو رسید آن کریں۔",
    ];

    /// <summary>The service is optional: names can be typed in by hand.</summary>
    public string UrduOptional =>
        "یہ سروس اختیاری ہے۔ آپ چاہیں تو نیچے دی گئی فہرست میں ہر نام کے سامنے اردو خود لکھ سکتے ہیں۔";

    /// <summary>
    /// This 1000 is used until Payment has been fetched. With "#,0" in the invariant culture, 1000m
    /// prints as "1,000": digits are grouped and decimals are rounded away.
    /// </summary>
    private string PriceText => (Payment?.Price ?? 1000m)
        .ToString("#,0", System.Globalization.CultureInfo.InvariantCulture) + " روپے";

    /// <summary>
    /// Likewise, "5" is shown until Payment has been fetched.
    /// </summary>
    private string UsesText => Payment?.Uses.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? "5";

    // ---- Payment ----

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasPayment))]
    [NotifyPropertyChangedFor(nameof(PaymentLine))]
    [NotifyPropertyChangedFor(nameof(UrduSteps))]
    [NotifyPropertyChangedFor(nameof(WhatsAppMessage))]
    private UrduPaymentInfo? _payment;

    [ObservableProperty]
    private bool _isFetching;

    [ObservableProperty]
    private string? _paymentError;

    public bool HasPayment => Payment is not null;

    /// <summary>"Pay Rs 1,000 for five translations", in the owner's own terms.</summary>
    public string PaymentLine => Payment is { } p
        ? $"Pay {p.Currency} {p.Price.ToString("#,0", System.Globalization.CultureInfo.InvariantCulture)} for {p.Uses} full translations"
        : "Get the account to pay for the translation";

    /// <summary>What the owner sends on WhatsApp, already filled in for them to copy.</summary>
    public string WhatsAppMessage => Payment is { } p
        ? $"Assalam o Alaikum. I paid {p.Currency} {p.Price.ToString("#,0", System.Globalization.CultureInfo.InvariantCulture)} for the QuavaRix Urdu translation. Shop: {_shopName ?? "—"}. The screenshot is attached."
        : "";

    [RelayCommand]
    private async Task FetchPayment()
    {
        // Stops a second fetch while one is still in flight. The finally block clears the flag, so
        // a failed call does not leave the button locked.
        if (IsFetching) return;
        IsFetching = true;
        PaymentError = null;
        try
        {
            var got = await _cloud.PaymentInfoAsync();
            // On failure, any earlier Payment value stays as it was, and the error is turned into
            // owner-facing words by Words.
            if (got.IsOk) Payment = got.Value;
            else PaymentError = Words(got.Error);
        }
        finally { IsFetching = false; }
    }

    [RelayCommand]
    private void CopyAccount()
    {
        // There is nothing to copy until payment info has been fetched. The toast only appears if
        // the copy actually worked.
        if (Payment is not { } p) return;
        if (ClipboardText.TryCopy(p.AccountNumber))
            App.Toasts.Success("Account number copied", p.AccountNumber);
    }

    [RelayCommand]
    private void OpenWhatsApp()
    {
        if (Payment is not { } p) return;

        // Only ASCII digits are kept, so "+12 (34) 56" becomes "123456" for the wa.me path. The
        // prefilled message is escaped so spaces and punctuation survive in the query.
        var number = new string(p.WhatsApp.Where(char.IsAsciiDigit).ToArray());
        var url = "https://wa.me/" + number + "?text=" + Uri.EscapeDataString(WhatsAppMessage);
        try
        {
            // UseShellExecute hands the URL to the system's default handler. Only the two
            // exception types below fall back to a toast that shows the number to message by hand.
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            App.Toasts.Warning("Open WhatsApp and send the screenshot to " + p.WhatsApp + ".", "WhatsApp did not open");
        }
    }

    // ---- The key ----

    [ObservableProperty]
    private string _keyText = string.Empty;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasKey))]
    [NotifyPropertyChangedFor(nameof(KeyLine))]
    [NotifyPropertyChangedFor(nameof(CanTranslate))]
    private UrduKeyInfo? _keyInfo;

    [ObservableProperty]
    private bool _isCheckingKey;

    [ObservableProperty]
    private string? _keyError;

    public bool HasKey => KeyInfo is not null;

    /// <summary>"Key accepted · 2 of 5 translations left".</summary>
    public string KeyLine => KeyInfo is { } k
        ? $"Key accepted · {k.UsesLeft} of {k.UsesTotal} translations left"
        : "Enter the key Fenrelia sent you";

    /// <summary>
    /// Needs a checked key with uses left, no run in progress, and the manageSettings permission.
    /// KeyInfo and IsTranslating both notify this property.
    /// </summary>
    public bool CanTranslate => KeyInfo is { UsesLeft: > 0 } && !IsTranslating && CanEdit;

    [RelayCommand]
    private async Task ApplyKey()
    {
        // The normalised form is the one that is checked, stored in the database and written back
        // into KeyText.
        var key = UrduTranslationClient.Normalise(KeyText);
        if (key.Length == 0)
        {
            KeyError = "Type the key first.";
            return;
        }

        IsCheckingKey = true;
        KeyError = null;
        try
        {
            var checked_ = await _cloud.CheckKeyAsync(key);
            if (checked_.IsOk)
            {
                KeyInfo = checked_.Value;
                KeyText = key;

                // Remembered on the shop's own database, so a key applied once
                // still translates the next time and the owner never has to
                // paste it again.
                var (account, permissions) = DomainUser;
                var service = new UrduNamesService(Data.Db);
                // The key is stored only after the cloud has accepted it, and the write runs on
                // the thread pool under the current user as actor.
                await Task.Run(() => service.KeepKey(new PartyActor(account, permissions), key));
            }
            else
            {
                // Clearing KeyInfo on a failed check makes CanTranslate false, so a rejected key
                // cannot start a run.
                KeyInfo = null;
                KeyError = Words(checked_.Error);
            }
        }
        finally { IsCheckingKey = false; }
    }

    // ---- Translating ----

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanTranslate))]
    private bool _isTranslating;

    [ObservableProperty]
    private double _progress;

    [ObservableProperty]
    private string? _progressText;

    [ObservableProperty]
    private string? _translateError;

    [ObservableProperty]
    private string? _doneText;

    [RelayCommand]
    private async Task Translate()
    {
        if (!CanTranslate) return;
        // Urdu typed but not saved yet is saved first, so its names are not sent and the reload
        // after the run keeps it. A save that fails leaves the edits on screen and sends nothing.
        if (HasChanges)
        {
            await Save();
            if (HasChanges) return;
        }

        var (account, permissions) = DomainUser;
        var actor = new PartyActor(account, permissions);
        var db = Data.Db;
        var service = new UrduNamesService(db);

        TranslateError = null;
        DoneText = null;

        // Only names without Urdu are gathered. If there are none, the method returns before any
        // run is started.
        var missing = await ReadAsync(() => service.All().Where(n => !n.HasUrdu).ToList());
        if (missing.Count == 0)
        {
            DoneText = "Every name already has its Urdu. Nothing was sent and no translation was used.";
            return;
        }

        // The flag is set before the try block, so the finally block clears it and reloads even
        // when starting the run fails.
        IsTranslating = true;
        Progress = 0;
        ProgressText = $"Starting… {missing.Count} names to translate";
        var filled = 0;

        try
        {
            var run = await _cloud.StartRunAsync(UrduTranslationClient.Normalise(KeyText));
            if (!run.IsOk)
            {
                TranslateError = Words(run.Error);
                return;
            }

            // The server's limits are clamped: a batch size of 0 becomes 1 and 250 becomes 100,
            // and at least one name is always sent. For example, 340 missing names with MaxStrings
            // 300 and BatchSize 120 give 300 names in three calls of 100 each, and the other 40
            // wait for the next press.
            var batchSize = Math.Clamp(run.Value.BatchSize, 1, 100);
            var send = missing.Take(Math.Max(1, run.Value.MaxStrings)).ToList();

            for (var i = 0; i < send.Count; i += batchSize)
            {
                // English only leaves this PC: kind, what was typed, and nothing
                // else. Ids, prices and stock never cross the wire.
                var batch = send.Skip(i).Take(batchSize)
                    .Select(n => new UrduItem(n.Kind, n.English))
                    .ToList();

                // The first failed batch ends the loop. Batches already saved stay in the
                // database, and the message says how many were kept.
                var answer = await _cloud.TranslateAsync(run.Value.Id, batch);
                if (!answer.IsOk)
                {
                    TranslateError = Words(answer.Error)
                        + (filled > 0 ? $" The {filled} names translated so far are kept; press Translate again for the rest." : "");
                    break;
                }

                // Blank answers are dropped, so those names stay missing. `filled` adds up
                // whatever SaveTranslated reports for each batch.
                var back = answer.Value.Items
                    .Where(x => !string.IsNullOrWhiteSpace(x.Urdu))
                    .Select(x => (x.Kind, x.Text, x.Urdu))
                    .ToList();

                // Written through the domain layer.
                filled += await Task.Run(() => service.SaveTranslated(actor, back));

                // Each answer carries the uses left. A copy with `with` replaces KeyInfo, so
                // KeyLine and CanTranslate are notified.
                if (KeyInfo is { } held) KeyInfo = held with { UsesLeft = answer.Value.UsesLeft };

                // The share of the send list processed so far. For example, i=200 with a batch of
                // 100 out of 300 gives 1.0 and "300 of 300 names translated".
                Progress = Math.Min(1.0, (double)(i + batch.Count) / send.Count);
                ProgressText = $"{Math.Min(i + batch.Count, send.Count)} of {send.Count} names translated";
            }

            // The success text only appears if no batch failed.
            if (TranslateError is null)
                DoneText = $"Done: {filled} names are now in Urdu. Check them below, then turn on the Urdu receipt in Settings → Printer.";
        }
        catch (Exception ex) when (ex is DomainException or InvalidOperationException)
        {
            TranslateError = ex.Message;
        }
        finally
        {
            IsTranslating = false;
            // The reload rebuilds the rows from the database so the new Urdu appears. KeyText is
            // left alone because it is no longer empty.
            await LoadAsync();
        }
    }

    // ---- Coverage and the list ----

    [ObservableProperty]
    private string _search = string.Empty;

    [ObservableProperty]
    private string _tab = AllTab;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsEmpty))]
    private IReadOnlyList<UrduNameRow> _shown = Array.Empty<UrduNameRow>();

    [ObservableProperty]
    private bool _onlyMissing;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CoverageText))]
    [NotifyPropertyChangedFor(nameof(CoverageShare))]
    [NotifyPropertyChangedFor(nameof(ReadyText))]
    private UrduCoverage _coverage = new(0, 0, false, false);

    /// <summary>
    /// A change to the search text, the tab or the missing-only switch re-filters the list from
    /// `_rows`.
    /// </summary>
    partial void OnSearchChanged(string value) => Present();

    partial void OnTabChanged(string value) => Present();

    partial void OnOnlyMissingChanged(bool value) => Present();

    /// <summary>
    /// When the total is zero, the text is empty and the share is 0, which avoids dividing by zero.
    /// </summary>
    public string CoverageText => Coverage.Total == 0 ? "" : $"{Coverage.Done} of {Coverage.Total} names have Urdu";
    public double CoverageShare => Coverage.Total == 0 ? 0 : (double)Coverage.Done / Coverage.Total;

    /// <summary>Whether the receipt words and the shop's name have their Urdu.</summary>
    public string ReadyText => Coverage.ReadyToPrint
        ? "Ready: the receipt words and your shop's name have their Urdu."
        : "Not ready yet: every receipt word and your shop's name need their Urdu before a slip can print in Urdu.";

    // ---- Saving the owner's own edits ----

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasChanges))]
    [NotifyPropertyChangedFor(nameof(SaveLabel))]
    private int _changedCount;

    public bool IsEmpty => IsLoaded && Shown.Count == 0;
    public bool HasChanges => ChangedCount > 0;
    public string SaveLabel => ChangedCount == 1 ? "Save 1 change" : $"Save {ChangedCount} changes";

    protected override Task OnLoadAsync()
    {
        var db = Data.Db;
        return LoadDataAsync(() =>
        {
            var service = new UrduNamesService(db);
            return (service.All(), Data.Settings().ShopName, service.StoredKey());
        },
        e =>
        {
            _shopName = e.Item2;
            // A stored key only fills the box when it is empty, so typed text is never
            // overwritten. KeyInfo is not set here, so Translate stays disabled until the key is
            // applied and checked again.
            if (KeyText.Length == 0 && e.Item3 is { Length: > 0 }) KeyText = e.Item3;
            _rows = e.Item1.Select(n => new UrduNameRow(n)).ToList();
            // Any change to a row's Urdu, whether typed or saved, triggers Recount, so the save
            // label and coverage follow every keystroke.
            foreach (var row in _rows) row.PropertyChanged += (_, p) => { if (p.PropertyName == nameof(UrduNameRow.Urdu)) Recount(); };
            Recount();
            Present();
        }, MainSlot);
    }

    [RelayCommand]
    private void PickTab(ChoiceChip? chip)
    {
        if (chip is null) return;
        // Selection is matched by reference, so exactly the picked chip is selected. Setting Tab
        // then re-filters through OnTabChanged.
        foreach (var t in Tabs) t.IsSelected = ReferenceEquals(t, chip);
        Tab = chip.Key;
    }

    [RelayCommand]
    private async Task Save()
    {
        // Returns silently when nothing has changed or the user lacks permission.
        var changed = _rows.Where(r => r.IsChanged).ToList();
        if (changed.Count == 0 || !CanEdit) return;

        var (account, permissions) = DomainUser;
        var actor = new PartyActor(account, permissions);
        var service = new UrduNamesService(Data.Db);
        try
        {
            // Each edit goes through the domain layer's own check.
            await Task.Run(() => service.SaveTyped(actor, changed.Select(r => (r.Kind, r.English, r.Urdu)).ToList()));
            // Rows are marked saved only after the domain save succeeds, using the cleaned Urdu
            // and the "manual" source. Recount then brings ChangedCount back down.
            foreach (var row in changed) row.Saved(UrduNames.Clean(row.Urdu), "manual");
            Recount();
            App.Toasts.Success(changed.Count == 1 ? "1 name saved" : $"{changed.Count} names saved", Title);
        }
        catch (DomainException ex) { App.Toasts.Error(ex.Message, "Not saved"); }
    }

    private void Recount()
    {
        // Coverage uses the Urdu currently on screen, unsaved edits included, together with the
        // shop name.
        ChangedCount = _rows.Count(r => r.IsChanged);
        Coverage = UrduNames.CoverageOf(
            _rows.Select(r => r.Name with { Urdu = r.Urdu }).ToList(),
            _shopName);

        foreach (var tab in Tabs)
        {
            // Each tab's label is null when the tab has no rows, the total count when every row
            // has Urdu, and "N left" otherwise. For example, 12 rows with 3 missing show "3 left",
            // and with 0 missing they show "12".
            var inTab = tab.Key == AllTab ? _rows : _rows.Where(r => r.Kind == tab.Key).ToList();
            var left = inTab.Count(r => !r.HasUrdu);
            tab.Count = inTab.Count == 0 ? null : left == 0 ? inTab.Count.ToString(System.Globalization.CultureInfo.InvariantCulture) : $"{left} left";
        }
    }

    private void Present()
    {
        // The search text is trimmed. English is matched ignoring case, and Urdu is matched
        // ordinally.
        var query = Search.Trim();
        Shown = _rows
            .Where(r => Tab == AllTab || r.Kind == Tab)
            .Where(r => !OnlyMissing || !r.HasUrdu)
            .Where(r => query.Length == 0 || r.English.Contains(query, StringComparison.OrdinalIgnoreCase)
                || r.Urdu.Contains(query, StringComparison.Ordinal))
            .ToList();
    }

    /// <summary>The words a shop owner is shown instead of the service's own errors.</summary>
    public static string Words(ApiError error) => error.Code switch
    {
        "translation.not_available" => "The Urdu translation is not open right now. Please ask Fenrelia on WhatsApp.",
        "translation.key_unknown" => "This key is not right. Check it letter by letter, or ask Fenrelia on WhatsApp.",
        "translation.key_other_shop" => "This key was made for another shop. Each key works only for the shop it was made for.",
        "translation.key_used_up" => "This key has no translations left. Pay again for a new key.",
        "translation.key_revoked" => "This key was cancelled by Fenrelia. Please ask them on WhatsApp.",
        "translation.run_expired" => "The translation took too long and was stopped. Press Translate again.",
        "translation.run_full" => "Too many names in one go. Press Translate again for the rest.",
        "translation.service_unavailable" => "The translation service did not answer just now. Nothing was charged for this batch; try again in a few minutes.",
        "subscription.licence_unknown" or "translation.licence_unknown" => "This licence is not known to QuavaRix Cloud.",
        "translation.token_mismatch" or "subscription.token_mismatch" => "Open QuavaRix while online so it checks its licence, then try again.",
        "subscription.machine_not_activated" or "translation.machine_not_activated" => "Open QuavaRix while online so it checks its licence, then try again.",
        "sync.not_activated" => "This PC is not activated with a licence key.",
        var code when code.StartsWith("network.", StringComparison.Ordinal)
            || code.StartsWith("http.", StringComparison.Ordinal) => "QuavaRix Cloud could not be reached. Check the internet and try again.",
        _ => error.Message,
    };
}
