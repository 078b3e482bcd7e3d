using QuavaRix.Update.Signing;

namespace QuavaRix.Update;

public sealed partial class ReleaseDownloader
{
    /// <summary>
    /// Appends the bytes from <paramref name="have"/> on to the partial. Null when the transfer reached the
    /// signed size (the caller verifies); otherwise why it stopped, with the partial kept for a resume.
    /// </summary>
    private async Task<DownloadResult?> FetchAsync(
        SignedRelease release,
        string url,
        string part,
        long have,
        Func<bool> busy,
        Action<long> progress,
        CancellationToken cancellationToken)
    {
        if (busy())
        {
            return new DownloadResult(DownloadOutcome.Deferred, have, Detail: "QuavaRix is being used");
        }

        DownloadResponse response;
        try
        {
            response = await _channel.OpenDownloadAsync(url, have, cancellationToken).ConfigureAwait(false);
        }
        catch (ReleaseChannelException ex)
        {
            _log.Info($"The download of QuavaRix {release.Version} could not start: {ex.Message}");
            // A refused address will not be honoured on a retry; a fresh check brings a fresh one.
            return new DownloadResult(
                ex.Status is 401 or 403 or 404 or 410 ? DownloadOutcome.AddressRefused : DownloadOutcome.Interrupted,
                have, Detail: ex.Message);
        }

        using (response)
        {
            if (response.RangeNotSatisfiable)
            {
                // The remembered position is no position in the file any more: start over next time.
                DeleteQuietly(part);
                return new DownloadResult(DownloadOutcome.Interrupted, 0, Detail: "the partial no longer fits the file");
            }

            // A server that ignored the range sends the whole file: it replaces the partial.
            var received = response.Resumed ? have : 0;
            try
            {
                await using var file = new FileStream(part, response.Resumed ? FileMode.Append : FileMode.Create,
                    FileAccess.Write, FileShare.None, BufferSize);
                var buffer = new byte[BufferSize];
                while (received < release.Size)
                {
                    int read;
                    // No byte for DownloadIdle is a stalled transfer, not a slow one.
                    using (var idle = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
                    {
                        idle.CancelAfter(_options.DownloadIdle);
                        try
                        {
                            read = await response.Content.ReadAsync(buffer, idle.Token).ConfigureAwait(false);
                        }
                        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
                        {
                            return new DownloadResult(DownloadOutcome.Interrupted, received,
                                Detail: $"no data for {(int)_options.DownloadIdle.TotalSeconds} seconds");
                        }
                    }
                    if (read == 0)
                    {
                        break;
                    }
                    // Bytes beyond the signed size are never written: the file is what was signed or it is refused.
                    var keep = (int)Math.Min(read, release.Size - received);
                    await file.WriteAsync(buffer.AsMemory(0, keep), cancellationToken).ConfigureAwait(false);
                    received += keep;
                    progress(received);
                    if (received < release.Size && busy())
                    {
                        await file.FlushAsync(cancellationToken).ConfigureAwait(false);
                        return new DownloadResult(DownloadOutcome.Deferred, received, Detail: "QuavaRix is being used");
                    }
                }
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
                return new DownloadResult(DownloadOutcome.Interrupted, PartLength(part, release.Size), Detail: "stopped");
            }
            catch (IOException ex)
            {
                _log.Info($"The download of QuavaRix {release.Version} stopped at {received} bytes: {ex.Message}");
                return new DownloadResult(DownloadOutcome.Interrupted, PartLength(part, release.Size), Detail: ex.Message);
            }

            return received < release.Size
                ? new DownloadResult(DownloadOutcome.Interrupted, received, Detail: $"the server ended the file at {received} of {release.Size} bytes")
                : null;
        }
    }
}
