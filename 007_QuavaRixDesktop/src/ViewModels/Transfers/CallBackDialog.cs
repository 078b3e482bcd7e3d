using QuavaRix.Desktop.ViewModels.BackOffice;
using QuavaRix.Desktop.Support;
using QuavaRix.Domain.Transfers;
using CommunityToolkit.Mvvm.ComponentModel;

namespace QuavaRix.Desktop.ViewModels.Transfers;

/// <summary>
/// Calling a transfer back (SPEC.md §25.5): it is NOT an edit, NOT a cancellation, and happens
/// only while the destination has received nothing. It goes through cloud: QuavaRix Cloud makes
/// certain the other branch never applied it.
/// </summary>
public sealed partial class CallBackDialog : FormDialog
{
    private Func<string?, Transfer> callBack;

    public CallBackDialog(Transfer transfer, Func<string?, Transfer> callBack)
    {
        // Kept as a delegate so the dialog never talks to cloud itself; whoever opens it decides
        // how the call back is carried out.
        this.callBack = callBack;
        note = string.Empty;
        Transfer = transfer;
    }

    public Transfer Transfer { get; }

    public override string Title => "Call back " + Transfer.Display;
    public override string Icon => "undo-2";
    public override string Tone => "warning";
    public override double Width => 520;
    public override string SubmitLabel => "Call Back";

    public string Explanation =>
        $"The stock comes back to {Transfer.FromBranchName}, into the batches it left. "
        + $"This needs the internet: QuavaRix Cloud makes sure {Transfer.ToBranchName} has not "
        + "received it meanwhile.";

    /// <summary>
    /// The returned transfer is not kept; a blank note is sent as null and any other is trimmed.
    /// </summary>
    protected override void Save()
        => callBack(string.IsNullOrWhiteSpace(Note) ? null : Note.Trim());

    [ObservableProperty] private string note;
    protected override bool FieldShown(string field) => false;
}
