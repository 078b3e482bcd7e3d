namespace QuavaRix.Domain.DataHealth.Bank;

using QuavaRix.Data;

/// <summary>One suspect row: where it is, under what id, the date and the amount.</summary>
public sealed record BankCheckRow(string Table, long Id, string Date, decimal Amount, string Detail);
