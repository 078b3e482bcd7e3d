/*
 * Maps the first argument, ignoring case, to a request on the update service's pipe, then prints
 * the answer or a usage text and sets the process exit code. An unknown verb prints the usage and
 * exits with BadArguments, while an empty argument or a help form exits with 0. A null answer is
 * reported as the service not running, and a refused request as an error.
 */
using QuavaRix.Update.Cli;
using QuavaRix.Update.Pipe;

namespace QuavaRix.Update;

/// <summary>
/// The update service's command line: asks the running service over its pipe what the settings panel asks.
/// </summary>
public static class AgentCli
{
    public static async Task RunAsync(string[] args)
    {
        var verb = args.Length > 0 ? args[0].ToLowerInvariant() : "";
        var client = new UpdatePipeClient(ServiceHost.PipeName);
        // Only these four verbs touch the pipe; any other verb gives null without connecting. A
        // new verb must also be added to the test just below, or the usage text is printed
        // instead. install-now reports admin when this process is elevated and user otherwise.
        PipeResponse? answer = verb switch
        {
            "status" => await client.StatusAsync(),
            "check-now" => await client.CheckNowAsync(),
            "install-now" => await client.InstallNowAsync(PrivilegeCheck.IsElevated() ? "admin" : "user"),
            "pair-browser" => await client.SendAsync(new PipeRequest { Op = "print-helper-code" }),
            _ => null,
        };

        if (verb is not ("status" or "check-now" or "install-now" or "pair-browser"))
        {
            Console.WriteLine("""
                QuavaRix update service

                  --console          run the service in this window (Ctrl+C ends it)
                  run-helper         the same, without a window of its own to say so
                  install-service    install and start the Windows service (administrator)
                  uninstall-service  stop and remove the Windows service (administrator)
                  run-service        what the Windows service manager starts

                  status             what the running service is doing
                  check-now          check for a release now
                  install-now        install the downloaded release as soon as QuavaRix is closed
                  pair-browser       show a code to pair a browser with the print helper
                """);
            // Both the no-argument case and the help forms count as success; any other unknown
            // verb fails.
            Environment.ExitCode = verb is "" or "help" or "--help" or "-h" ? 0 : (int)NativeUpdateExit.BadArguments;
            return;
        }

        if (answer is null)
        {
            Console.Error.WriteLine($"The QuavaRix update service is not running (no answer on the pipe \"{ServiceHost.PipeName}\").");
            Environment.ExitCode = (int)NativeUpdateExit.Error;
            return;
        }
        if (!answer.Ok)
        {
            Console.Error.WriteLine(answer.Error ?? "The update service refused the request.");
            Environment.ExitCode = (int)NativeUpdateExit.Error;
            return;
        }
        // Only these two verbs report whether the service accepted the request; a missing reason
        // falls back to a fixed text.
        if (verb is "check-now" or "install-now")
            Console.WriteLine(answer.Accepted ? "Accepted." : "Not accepted: " + (answer.Reason ?? "no reason given"));
        // Status and pairing are printed whenever the answer carries them, whatever the verb.
        if (answer.Status is { } status) StatusPrinter.Print(status, Console.Out);
        if (answer.PrintHelper is { } pairing) StatusPrinter.Print(pairing, Console.Out);
    }
}
