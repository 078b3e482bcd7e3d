/*
 * Tells whether a PostgreSQL server can be reached with a given connection string, and whether
 * anything listens on a loopback port. Probe opens an unpooled connection, runs a trivial query,
 * and turns the exception type, SQLSTATE or inner socket error into a ProbeResult plus detail
 * text. IsListening makes a non-blocking loopback connect and waits on Socket.Select. The two
 * methods share no state, so the single Instance can serve every caller.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using Npgsql;

namespace QuavaRix.Data.Server;

/// <summary>
/// The real probe, over Npgsql: how a connection attempt fails is read from SQLSTATE and the
/// socket error.
/// </summary>
public sealed class NpgsqlServerProbe : IServerProbe
{
    public static readonly NpgsqlServerProbe Instance = new();

    public (ProbeResult Result, string Detail) Probe(string connectionString)
    {
        // Pooling is off so each probe opens a fresh connection. Timeout takes the smaller of the
        // string's own value and 5 seconds: 15 becomes 5, and 3 stays 3.
        var builder = new NpgsqlConnectionStringBuilder(connectionString)
        {
            Pooling = false,
            Timeout = Math.Min(new NpgsqlConnectionStringBuilder(connectionString).Timeout, 5),
        };
        try
        {
            using var connection = new NpgsqlConnection(builder.ToString());
            connection.Open();
            using var command = new NpgsqlCommand("SELECT 1", connection);
            command.ExecuteScalar();
            return (ProbeResult.Ok, "connected");
        }
        catch (PostgresException pgError)
        {
            // These are PostgreSQL SQLSTATE codes. 28P01 and 28000 are authorization failures,
            // 3D000 is an unknown database, and 57P01–57P03 mean the server is shutting down or
            // not yet accepting connections.
            return pgError.SqlState switch
            {
                "28P01" or "28000" => (ProbeResult.SignInRefused, pgError.SqlState + ": " + pgError.MessageText),
                "3D000" => (ProbeResult.DatabaseMissing, pgError.SqlState + ": " + pgError.MessageText),
                "57P03" or "57P01" or "57P02" => (ProbeResult.Starting, pgError.SqlState + ": " + pgError.MessageText),
                _ => (ProbeResult.Other, pgError.SqlState + ": " + pgError.MessageText),
            };
        }
        catch (NpgsqlException nameError) when (nameError.InnerException is SocketException { SocketErrorCode: SocketError.ConnectionRefused } refused)
        {
            // Catch filters are tried from top to bottom, so a refused socket is claimed here
            // before the timeout test or the general socket clause below sees it.
            return (ProbeResult.Refused, refused.Message);
        }
        catch (NpgsqlException timeout) when (
            timeout.InnerException is TimeoutException || timeout.Message.Contains("Timeout", StringComparison.OrdinalIgnoreCase))
        {
            // A timeout is recognised either by its inner exception or by the word in the message
            // text, in any case.
            return (ProbeResult.Timeout, timeout.Message);
        }
        catch (NpgsqlException protocol) when (protocol.InnerException is SocketException nope)
        {
            // Anything but a connection refusal on loopback means another program holds the port.
            return (nope.SocketErrorCode == SocketError.ConnectionRefused
                ? ProbeResult.Refused : ProbeResult.NotPostgres, nope.Message);
        }
        catch (NpgsqlException other)
        {
            // Any other Npgsql failure without a socket cause is taken to mean the peer does not
            // speak PostgreSQL.
            return (ProbeResult.NotPostgres, other.Message);
        }
        catch (Exception other) when (other is InvalidOperationException or System.IO.IOException
            or ArgumentException or TimeoutException)
        {
            return (ProbeResult.Other, other.Message);
        }
    }

    /// <summary>Loopback only: true when something accepts a connection on the port.</summary>
    public bool IsListening(int port)
    {
        try
        {
            using var socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp)
            {
                Blocking = false,
            };
            try
            {
                // A non-blocking Connect either completes at once or throws WouldBlock or
                // InProgress. The catch below swallows those so the Select wait can decide.
                socket.Connect(IPAddress.Loopback, port);
                return true;
            }
            catch (SocketException pending) when (
                pending.SocketErrorCode is SocketError.WouldBlock or SocketError.InProgress)
            {
                // Still deciding: wait (a refused port answers within a few milliseconds).
            }

            var write = new List<Socket> { socket };
            var error = new List<Socket> { socket };
            // Select waits up to 5,000,000 microseconds (5 s). A socket left in the write list has
            // connected, and one left in the error list has failed, so only write-without-error
            // counts as listening.
            Socket.Select(null, write, error, microSeconds: 5_000_000);
            return write.Count == 1 && error.Count == 0;
        }
        catch (Exception error) when (error is SocketException or ObjectDisposedException)
        {
            // Socket or disposal errors are reported as "not listening" instead of being thrown.
            return false;
        }
    }
}
