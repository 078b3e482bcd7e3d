namespace QuavaRix.Desktop.Services.Counters;

/// <summary>This PC's part in a Multi-Counter shop: the main counter holds the data, a till works on it over the network.</summary>
public enum CounterRole { Main, Till }
