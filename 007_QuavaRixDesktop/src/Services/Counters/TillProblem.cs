using System.Net.Sockets;
using QuavaRix.Core;
using QuavaRix.Counters;
using QuavaRix.Data;
using QuavaRix.Desktop.Startup;
using QuavaRix.Data.Remote;
using QuavaRix.Licensing;
using Microsoft.Data.Sqlite;

namespace QuavaRix.Desktop.Services.Counters;

/// <summary>
/// What the till window shows while it waits: on the main counter, off it, or nowhere yet.
/// </summary>
/// <param name="MainVersion">Set when the till refused a different main counter version.</param>
public sealed record TillProblem(
    string Title,
    string Message,
    bool CanRetry,
    string? MainVersion = null,
    bool OnCloud = false);
