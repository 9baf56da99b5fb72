using System.Runtime.CompilerServices;

// The tests drive the internal debug-settings view models.
[assembly: InternalsVisibleTo("SymeZa.Tests")]
