/*
 * Defines numeric outcomes for an update run and a check for administrator or root rights. It also
 * sets up a source-generated JSON context that lists every type the update, pipe, service-config,
 * messaging and agent code serialize, written compactly with no property ever skipped.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.IO.Pipes;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Windows;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using QuavaRix.Update.Pipe;
using QuavaRix.Update.Signing;
using QuavaRix.Update.WhatsApp;

namespace QuavaRix.Update
{
    /// <summary>
    /// Non-failure states occupy 0 to 2 and failures run from 1001 to 1019, so any value of 1001 or
    /// more marks an error.
    /// </summary>
    internal enum NativeUpdateExit : int
    {
        Pending = 0,
        Success = 1,
        Busy = 2,
        Error = 1001,
        Forbidden = 1002,
        PolicyBlocked = 1003,
        BadSignature = 1004,
        NoLocalMedia = 1005,
        PathConflict = 1006,
        CleanLockBusy = 1007,
        OldClosed = 1008,
        AlreadyCurrent = 1009,
        NoUpdate = 1010,
        NoFileNeeded = 1011,
        BadArguments = 1012,
        ArchitectureMismatch = 1013,
        NoSpace = 1014,
        InstallError = 1015,
        RestartFailed = 1016,
        MediaNoUpdate = 1017,
        NoOldMedium = 1018,
        MediaError = 1019,
    }

    internal static class PrivilegeCheck
    {
        /// <summary>
        /// Every failure path yields false, so true appears only when elevation is positively
        /// confirmed.
        /// </summary>
        public static bool IsElevated()
        {
            if (OperatingSystem.IsWindows())
                return WindowsIsElevated();

            // POSIX: UID 0 means root/sudo
            try { return getuid() == 0; }
            catch { return false; }
        }

        private static bool WindowsIsElevated()
        {
            try
            {
                // The identity is disposed once the role check ends, and the check reports
                // membership in the built-in Administrators role for the current token.
                using var identity = System.Security.Principal.WindowsIdentity.GetCurrent();
                var principal = new System.Security.Principal.WindowsPrincipal(identity);
                return principal.IsInRole(System.Security.Principal.WindowsBuiltInRole.Administrator);
            }
            catch
            {
                // Conservative fallback: assume not elevated on any failure
                return false;
            }
        }

        // Linux/macOS getuid() P/Invoke — wrapped in try/catch for Windows where it won't exist
        private static int getuid()
        {
            // A load or lookup failure gives -1, which never equals 0, so the caller treats it as
            // not root.
            try { return NativeGetuid(); }
            catch { return -1; }
        }

        /// <summary>
        /// The binding resolves only on first call, so the declaration is harmless on Windows,
        /// where this path is never taken.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("libc", EntryPoint = "getuid", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
        private static extern int NativeGetuid();
    }

    [JsonSerializable(typeof(SignedRelease))]
    [JsonSerializable(typeof(UpdateState))]
    [JsonSerializable(typeof(LastInstall))]
    [JsonSerializable(typeof(CheckRequest))]
    [JsonSerializable(typeof(CheckAnswer))]
    [JsonSerializable(typeof(ReportRequest))]
    [JsonSerializable(typeof(UpdateCredentials))]
    [JsonSerializable(typeof(PipeRequest))]
    [JsonSerializable(typeof(PipeResponse))]
    [JsonSerializable(typeof(UpdateServiceConfig))]
    [JsonSerializable(typeof(InstalledRelease))]
    [JsonSerializable(typeof(WhatsAppSettings))]
    [JsonSerializable(typeof(WhatsAppQueueFile))]
    [JsonSerializable(typeof(AgentView))]
    [JsonSerializable(typeof(AgentSent))]
    [JsonSerializable(typeof(AgentError))]
    [JsonSerializable(typeof(AgentCode))]
    [JsonSerializable(typeof(AgentPairRequest))]
    [JsonSerializable(typeof(AgentNumberCheck))]
    [JsonSerializable(typeof(AgentEvents))]
    [JsonSerializable(typeof(AgentMessage))]
    [JsonSourceGenerationOptions(WriteIndented = false, DefaultIgnoreCondition = JsonIgnoreCondition.Never)]
    public sealed partial class UpdateJson : JsonSerializerContext;
}
