using System.Collections.Generic;
using QuavaRix.Domain.Reports;

namespace QuavaRix.Desktop.ViewModels.Reports;

/// <summary>
/// What the Inspector dialog returned: the filter to print under, the columns to leave
/// out, and — on register cards that offer it — whether wholesale lines go in.
/// <see cref="Filter"/> and <see cref="IncludeWholesale"/> ask the database;
/// <see cref="Hidden"/> is applied once the document is built.
/// </summary>
public sealed record RegisterChoice(
    RegisterFilter Filter,
    IReadOnlySet<string> Hidden,
    bool IncludeWholesale = false);
