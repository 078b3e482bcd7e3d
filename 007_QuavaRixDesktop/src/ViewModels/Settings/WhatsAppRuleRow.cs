using QuavaRix.Domain.WhatsApp;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace QuavaRix.Desktop.ViewModels.Settings;

/// <summary>One event's rule on the screen: the switch, the picker and the template.</summary>
public sealed partial class WhatsAppRuleRow : ObservableObject
{
    [ObservableProperty]
    private bool _on;

    /// <summary>
    /// Changing the content also refreshes ShowFields, which hides the card details once text is
    /// picked.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowFields))]
    private WhatsAppChoice _content;

    [ObservableProperty]
    private string _template;

    /// <summary>The bill kinds can tick off the bill types they do not send for.</summary>
    public IReadOnlyList<WhatsAppFieldChoice> BillTypes { get; }

    /// <summary>True for the bill events alone.</summary>
    public bool HasBillTypes => BillTypes.Count > 0;

    /// <summary>The switches for the card details, one per detail.</summary>
    public IReadOnlyList<WhatsAppFieldChoice> CardFields { get; }

    /// <summary>True when the message is the picture card; a text needs no details.</summary>
    public bool ShowFields => HasBill && Content.Key != "text";

    /// <summary>
    /// Ticks every card detail back on, so the next ToRule gives an empty Hide list.
    /// </summary>
    [RelayCommand]
    private void ShowAllFields()
    {
        foreach (var field in CardFields) field.IsShown = true;
    }

    /// <summary>The event this rule is for.</summary>
    public string Kind { get; }

    /// <summary>The name of the event on the screen.</summary>
    public string Label => WhatsAppEvents.Label(Kind);

    /// <summary>What the event sends, in words a shopkeeper reads.</summary>
    public string Blurb => Kind switch
    {
        "sale" => "A retail bill to a customer: cash, udhaar or part paid, as you tick below.",
        "receipt" => "When a customer pays (recovery), with the udhaar left.",
        "reminder" => "Once a day, to customers whose udhaar is old (the schedule is below).",
        "sale_return" => "When a customer brings goods back.",
        "wholesale" => "A wholesale bill to a shop: cash, udhaar or part paid, as you tick below.",
        "shop_receipt" => "When a wholesale shop pays.",
        "wholesale_return" => "When a wholesale shop brings goods back.",
        "booking" => "A booking made, an advance added, goods lifted.",
        _ => string.Empty
    };

    /// <summary>True where the message has a bill, so it can go out as the picture card.</summary>
    public bool HasBill => Kind is "sale" or "wholesale" or "receipt" or "shop_receipt";

    /// <summary>The ways the message can go out.</summary>
    public IReadOnlyList<WhatsAppChoice> Contents { get; }

    /// <summary>The placeholders the message takes, for help below the editor.</summary>
    public string FieldsText { get; }

    /// <summary>The placeholders with a line each: what fills them in.</summary>
    public string FieldsHelp { get; }

    /// <summary>The rule as the screen has it now.</summary>
    public WhatsAppRule ToRule() => new()
    {
        On = On,
        Content = Content.Key,
        Template = Template.Trim(),
        Hide = CardFields.Where(field => !field.IsShown).Select(field => field.Key).ToList(),
        SkipTypes = BillTypes.Where(t => !t.IsShown).Select(t => t.Key).ToList()
    };

    public WhatsAppRuleRow(string kind, WhatsAppRule rule)
    {
        // Kind must be set before Contents, because HasBill reads it.
        Kind = kind;
        // Only kinds that WhatsAppBillTypes applies to get bill type switches; every other kind
        // gets an empty list, which makes HasBillTypes false. A type is ticked unless it is in
        // SkipTypes, matched without regard to case.
        BillTypes = WhatsAppBillTypes.Applies(kind)
            ? WhatsAppBillTypes.All.Select(t => new WhatsAppFieldChoice(t, WhatsAppBillTypes.Label(t),
                !rule.SkipTypes.Contains(t, StringComparer.OrdinalIgnoreCase))).ToList()
            : [];
        // Events with a bill offer every content choice; the rest offer text alone.
        Contents = HasBill
            ? WhatsAppContent.All.Select(c => new WhatsAppChoice(c, WhatsAppContent.Label(c))).ToList()
            // Events without a bill cannot build the card, so text alone.
            : [new WhatsAppChoice("text", WhatsAppContent.Label("text"))];

        _on = rule.On;
        // A saved content key that this row does not offer (for example the card on an event
        // without a bill) falls back to the first choice, so the picker never holds a value
        // outside Contents.
        _content = Contents.FirstOrDefault(c => c.Key == rule.Content) ?? Contents[0];
        // A blank or whitespace template is replaced by the default for this kind, so the editor
        // never opens empty.
        _template = string.IsNullOrWhiteSpace(rule.Template)
            ? WhatsAppTemplates.DefaultFor(kind, false)
            : rule.Template;
        FieldsText = $"Fields: {string.Join("  ", WhatsAppTemplates.Fields(kind).Select(f => $"{{{f.Item1}}}"))}";
        FieldsHelp = string.Join(Environment.NewLine,
            WhatsAppTemplates.Fields(kind).Select(f => $"{{{f.Item1}}}  {f.Item2}"));
        // A detail starts shown unless its key is in the rule's Hide list; ToRule writes back only
        // the unticked keys, so an empty list means every detail is shown.
        CardFields = WhatsAppCardFields.For(kind)
            .Select(f => new WhatsAppFieldChoice(f.Item1, f.Item2, !rule.Hide.Contains(f.Item1)))
            .ToList();
    }
}
