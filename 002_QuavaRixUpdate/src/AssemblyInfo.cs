using System.Runtime.CompilerServices;

[assembly: InternalsVisibleTo("QuavaRix.Server")]
