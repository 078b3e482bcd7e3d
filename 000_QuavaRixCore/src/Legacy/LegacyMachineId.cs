using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace QuavaRix.Legacy;

/// <summary>
/// This PC's machine ID as the licence shows it (<c>IB-XXXX-XXXX-XXXX-XXXX</c>): derived from the
/// operating system's own machine identifier (Windows' MachineGuid; <c>/etc/machine-id</c>
/// elsewhere), so it stays the same across reinstalls of the program.
/// </summary>
public static class LegacyMachineId
{
    public static string ForThisPc()
    {
        var source = OperatingSystem.IsWindows()
            ? Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Cryptography", "MachineGuid", null) as string
            : File.Exists("/etc/machine-id") ? File.ReadAllText("/etc/machine-id").Trim() : null;
        var hex = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(source ?? Environment.MachineName)));
        return $"IB-{hex[..4]}-{hex[4..8]}-{hex[8..12]}-{hex[12..16]}";
    }
}
