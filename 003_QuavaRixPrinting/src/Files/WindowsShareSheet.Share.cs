using System.Runtime.InteropServices;

namespace QuavaRix.Printing.Files;

/// <summary>
/// The share itself: the file is looked up before the sheet opens, the window's
/// <c>DataTransferManager</c> is asked once per window to call back when the sheet
/// wants data, and the callback hands over the pending file and subject.
/// </summary>
public sealed partial class WindowsShareSheet
{
    /// <inheritdoc />
    public void Share(ShareRequest request, nint ownerWindow)
    {
        ArgumentNullException.ThrowIfNull(request);
        // The file is resolved first, so a missing file fails here and not inside the sheet.
        var item = WinRt.StorageItemFromPath(System.IO.Path.GetFullPath(request.FilePath));
        using (_gate.EnterScope())
        {
            if (!_self.IsAllocated) _self = GCHandle.Alloc(this);
            if (_pending is { } previous) WinRt.Release(previous.StorageItem);
            _pending = new Pending(request, item);
            if (!_managers.ContainsKey(ownerWindow))
                _managers[ownerWindow] = WinRt.ListenForDataRequests(ownerWindow, GCHandle.ToIntPtr(_self));
        }
        WinRt.ShowShareUIForWindow(ownerWindow);
    }

    /// <summary>The sheet asks for the data: the latest pending file, under its subject.</summary>
    internal void Provide(nint dataRequestedEventArgs)
    {
        Pending? pending;
        using (_gate.EnterScope()) pending = _pending;
        if (pending is null) return;
        WinRt.FillDataRequest(dataRequestedEventArgs, pending.Request.Subject, pending.StorageItem);
    }
}
