namespace QuavaRix.Desktop.Services.WhatsApp;

/// <summary>A built attachment: its bytes, its file name and its kind ("pdf" or "image").</summary>
public sealed record WhatsAppAttachment(byte[] Bytes, string FileName, string Kind);
