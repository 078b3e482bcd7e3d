using System.Security.Cryptography;
using System.Text;
using QuavaRix.Core;
using QuavaRix.Legacy;

namespace QuavaRix.Desktop.Services;

/// <summary>
/// The codes a shop reads to support for an emergency: resetting the Admin's forgotten password,
/// and wiping the shop's data. The shop's request code is made here from this PC's machine id and the day;
/// support answers with a code made with support's own key, which this build does not hold, so no answer
/// is accepted here: the check stays in force.
/// </summary>
public static class SupportCodes
{
    /// <summary>The machine id the reset code is made from: the licence's, else this PC's own.</summary>
    public static string PasswordRecoveryMachineId(bool hasToken, string? machineId) =>
        machineId ?? LegacyMachineId.ForThisPc();

    /// <summary>The code the shop reads out for a password reset, good for one Pakistan day: "A3F2-B891".</summary>
    public static string PasswordResetCode(string machineId, DateOnly day) => Code("password-reset", machineId, day);

    /// <summary>The code the shop reads out before its data is wiped.</summary>
    public static string WipeRequestCode(string machineId, IClock clock) =>
        Code("data-wipe", machineId, LegacyDates.PakistanDate(clock.Now));

    /// <summary>Support's unlock code for a password reset. Refused: support's key is not in this build.</summary>
    public static bool VerifyPasswordUnlock(string machineId, string unlockCode, IClock clock) => false;

    /// <summary>Support's authorisation for a wipe. Refused: support's key is not in this build.</summary>
    public static bool VerifyWipeAuth(string machineId, string entered, IClock clock) => false;

    private static string Code(string purpose, string machineId, DateOnly day)
    {
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(purpose + "|" + machineId.Trim().ToUpperInvariant() + "|" + day.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture)));
        var hex = Convert.ToHexString(hash, 0, 4);
        return hex[..4] + "-" + hex[4..];
    }
}
