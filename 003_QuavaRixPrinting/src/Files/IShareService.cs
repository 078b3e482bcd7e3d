namespace QuavaRix.Printing.Files;

/// <summary>Offers a saved file to the operating system's share sheet (BR-51).</summary>
public interface IShareService
{
    /// <param name="request">The file, its content type and subject.</param>
    /// <param name="ownerWindow">The window the sheet belongs to.</param>
    void Share(ShareRequest request, nint ownerWindow);
}
