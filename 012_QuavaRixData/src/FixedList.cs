using System.Collections.ObjectModel;

namespace QuavaRix.Data;

/// <summary>A list fixed when it is made: read-only to everyone who is handed it.</summary>
internal sealed class FixedList<T>(IList<T> items) : ReadOnlyCollection<T>(items);
