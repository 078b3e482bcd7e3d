namespace QuavaRix.Domain.Parties;

/// <summary>
/// Customer form input for add and edit, unified. Edit-only extras are nullable where they
/// mean "leave alone".
/// </summary>
public sealed record CustomerForm(
    string Name,
    string? FatherName = null,
    string? Phone = null,
    string? Phone2 = null,
    string? Cnic = null,
    string? Address = null,
    string? Village = null,
    string? City = null,
    decimal OpeningBalance = 0m,
    decimal CreditLimit = 0m,
    string? Notes = null,
    decimal? Balance = null);

/// <summary>
/// Supplier form input for add and edit, unified.
/// </summary>
public sealed record SupplierForm(
    string CompanyName,
    string? ContactPerson = null,
    string? Phone = null,
    string? Phone2 = null,
    string? Email = null,
    string? Address = null,
    string? City = null,
    string? BankName = null,
    string? BankAccount = null,
    string? Ntn = null,
    decimal OpeningBalance = 0m,
    string? Notes = null,
    decimal? Balance = null);
