using System.IO.Pipes;
using System.Text.Json;
using QuavaRix.Update.PrintHelper;
using QuavaRix.Update.WhatsApp;

namespace QuavaRix.Update.Pipe;

/// <summary>
/// The service's end of the pipe QuavaRix talks to ("QuavaRix.Update"). Each connection carries framed
/// requests until the client hangs up; each request is answered by the engine, the print helper's
/// pairing book or the WhatsApp hand-over.
/// </summary>
public sealed class UpdatePipeServer(
    string pipeName,
    UpdateEngine engine,
    PairingBook? printHelper,
    WhatsAppAgentHost? whatsApp,
    IUpdateLog log,
    Func<NamedPipeServerStream, bool>? admit = null)
{
    public async Task RunAsync(CancellationToken cancellationToken)
    {
        var running = new List<Task>();
        while (!cancellationToken.IsCancellationRequested)
        {
            var server = Create();
            try
            {
                await server.WaitForConnectionAsync(cancellationToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                await server.DisposeAsync().ConfigureAwait(false);
                break;
            }
            catch (IOException ex)
            {
                await server.DisposeAsync().ConfigureAwait(false);
                log.Info("The update pipe failed to accept a client: " + ex.Message);
                continue;
            }
            running.RemoveAll(t => t.IsCompleted);
            running.Add(ServeAsync(server, cancellationToken));
        }
        await Task.WhenAll(running).ConfigureAwait(false);
    }

    private NamedPipeServerStream Create()
    {
        const PipeOptions options = PipeOptions.Asynchronous;
        // The service runs as LocalSystem and QuavaRix as the signed-in user: on Windows the pipe is opened
        // to authenticated users explicitly, since its default allows only the owner to write.
        if (OperatingSystem.IsWindows())
        {
            return NamedPipeServerStreamAcl.Create(pipeName, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances,
                PipeTransmissionMode.Byte, options, 0, 0, WindowsPipeClient.Security());
        }
        return new NamedPipeServerStream(pipeName, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances,
            PipeTransmissionMode.Byte, options);
    }

    private async Task ServeAsync(NamedPipeServerStream pipe, CancellationToken cancellationToken)
    {
        await using (pipe)
        {
            try
            {
                if (admit is not null && !admit(pipe))
                {
                    await PipeFraming.WriteAsync(pipe, new PipeResponse { Ok = false, Error = "This program may not use the QuavaRix update service." },
                        UpdateJson.Default.PipeResponse, cancellationToken).ConfigureAwait(false);
                    return;
                }
                while (await PipeFraming.ReadAsync(pipe, UpdateJson.Default.PipeRequest, cancellationToken).ConfigureAwait(false) is { } request)
                {
                    var response = await AnswerAsync(request, cancellationToken).ConfigureAwait(false);
                    await PipeFraming.WriteAsync(pipe, response, UpdateJson.Default.PipeResponse, cancellationToken).ConfigureAwait(false);
                }
            }
            catch (Exception ex) when (ex is IOException or InvalidDataException or JsonException or OperationCanceledException
                                       or ObjectDisposedException)
            {
                // A client that hung up mid-message, or sent something that is not a request: nothing to answer.
            }
        }
    }

    internal async Task<PipeResponse> AnswerAsync(PipeRequest request, CancellationToken cancellationToken)
    {
        try
        {
            return request.Op switch
            {
                "hello" when request.Hello is { } hello => engine.Hello(hello),
                "status" => engine.StatusAnswer(),
                "check-now" => engine.CheckNow(),
                "install-now" => engine.RequestInstall(request.By ?? "user"),
                "launcher-start" => engine.LauncherStart(),
                "stage-from-main" when request.Stage is { } stage =>
                    await engine.StageFromMainAsync(stage, cancellationToken).ConfigureAwait(false),

                "print-helper-status" or "print-helper-code" or "print-helper-forget" when printHelper is null =>
                    new PipeResponse { Ok = false, Error = "The print helper is off on this PC." },
                "print-helper-status" => new PipeResponse { Ok = true, PrintHelper = printHelper!.Describe() },
                "print-helper-code" => new PipeResponse { Ok = true, PrintHelper = printHelper!.ShowCode() },
                "print-helper-forget" => Forget(printHelper!),

                _ when request.Op.StartsWith("whatsapp-", StringComparison.Ordinal) => whatsApp is null
                    ? new PipeResponse { Ok = false, Error = "WhatsApp sending is not available on this PC." }
                    : whatsApp.Answer(request),

                _ => new PipeResponse { Ok = false, Error = $"The update service does not know \"{request.Op}\"." },
            };
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            log.Info($"The pipe request \"{request.Op}\" failed: {ex.Message}");
            return new PipeResponse { Ok = false, Error = ex.Message };
        }
    }

    private static PipeResponse Forget(PairingBook book)
    {
        book.ForgetAll();
        return new PipeResponse { Ok = true, PrintHelper = book.Describe() };
    }
}
