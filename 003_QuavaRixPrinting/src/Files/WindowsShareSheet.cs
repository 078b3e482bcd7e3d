using System.Runtime.InteropServices;

namespace QuavaRix.Printing.Files;

/// <summary>
/// Share by mail/message, via the Windows share sheet — the legacy
/// <c>_sharePdf</c> (<c>screen_saved_bills.dart</c>).
/// </summary>
public sealed partial class WindowsShareSheet : IShareService
{
    private Pending? _pending;
    private readonly Dictionary<nint, nint> _managers;
    private readonly Lock _gate;
    private GCHandle _self;

    public WindowsShareSheet()
    {
        _managers = [];
        _gate = new();
    }

    /// <summary>
    /// Everything one share needs between the data being asked for and the sheet
    /// reading it.
    /// <para>
    /// <see cref="StorageItem"/> and <see cref="Request"/> are held so the file
    /// and its name outlive the call.
    /// </para>
    /// </summary>
    private sealed record Pending(ShareRequest Request, nint StorageItem);
}

/// <summary>
/// An owned WinRT string handle, deleted again on dispose.
/// </summary>
internal readonly struct HString : IDisposable
{
    public HString(string value)
    {
        // The length is passed in UTF-16 code units, which matches what string.Length counts; a
        // non-zero HRESULT throws before a handle is stored.
        var hr = WinRt.WindowsCreateString(value, (uint)value.Length, out var handle);
        WinRt.Check(hr);
        Handle = handle;
    }

    public nint Handle { get; }

    public void Dispose()
    {
        // A default-constructed struct holds a zero handle, so disposing it deletes nothing.
        if (Handle != IntPtr.Zero)
        {
            WinRt.WindowsDeleteString(Handle);
        }
    }
}
