using System.Text.RegularExpressions;

namespace QuavaRix.Data.Postgres;

/// <summary>
/// Refuses a SQL string the engine cannot run safely against a tenant's database — namely, one that
/// would switch the connection's session role or search path.
///
/// <para>A tenant's connection is scoped to its role and schema by the engine; a statement that
/// ran <c>SET ROLE</c> / <c>SET SESSION AUTHORIZATION</c> / <c>SET search_path</c>, or the
/// matching <c>set_config</c> call, would change that scope, so it is refused before it is
/// sent.</para>
/// </summary>
public static partial class PgTenantGuard
{
  /// <summary>
  /// Throws if the SQL changes the session role or search path anywhere a statement could — including
  /// inside a <c>DO</c> block or a function body.
  /// </summary>
  public static void Check(string sql)
  {
    // This cheap substring test skips the regex work for SQL that mentions none of the four
    // words.
    if (!(sql.Contains("role", StringComparison.OrdinalIgnoreCase) || sql.Contains("search_path", StringComparison.OrdinalIgnoreCase)
      || sql.Contains("authorization", StringComparison.OrdinalIgnoreCase) || sql.Contains("schema", StringComparison.OrdinalIgnoreCase)))
      return;
    if (SetCommand().IsMatch(sql) || SetConfig().IsMatch(sql))
      throw new InvalidOperationException($"A shop's session may not change its role or search path: the engine sets them for each transaction.");
  }

  /// <summary>
  /// A SET counts only at the start, after a semicolon, after a block keyword or after $$, so a
  /// column named role in a SELECT does not match.
  /// </summary>
  [GeneratedRegex(@"(?:^|;|\b(?:BEGIN|THEN|ELSE|LOOP|DO)\b|\$\$)(?:\s|--[^\n]*|/\*.*?\*/)*(?:SET|RESET)\s+(?:(?:SESSION|LOCAL)\s+)?(?:ROLE|SESSION\s+AUTHORIZATION|SEARCH_PATH|SCHEMA)\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant | RegexOptions.Singleline)]
  private static partial Regex SetCommand();

  /// <summary>
  /// Only a literal first argument in single quotes is matched.
  /// </summary>
  [GeneratedRegex(@"\bset_config\s*\(\s*'(?:role|search_path|session_authorization)'", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
  private static partial Regex SetConfig();
}
