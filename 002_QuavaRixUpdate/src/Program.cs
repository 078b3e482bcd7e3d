/*
 * Routes startup by the first argument, matched case-insensitively: the service install and
 * uninstall commands exit with their returned code, and the run modes start a service host.
 */
using System.IO.Compression;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using QuavaRix.Update;
using QuavaRix.Update.Pipe;
using QuavaRix.Update.Signing;

if (args.Length > 0)
{
    switch (args[0].ToLowerInvariant())
    {
        case "install-service": Environment.Exit(WindowsServiceHost.Install()); return;
        case "uninstall-service": Environment.Exit(WindowsServiceHost.Uninstall()); return;
        case "run-service": await WindowsServiceHost.RunAsync(); return;
        case "run-helper": await ServiceHost.RunAsync(); return;
        case "--console": await ServiceHost.RunAsync(); return;
    }
}

// Reached with no arguments or an unrecognized first one, and the whole array is passed on.
await AgentCli.RunAsync(args);
