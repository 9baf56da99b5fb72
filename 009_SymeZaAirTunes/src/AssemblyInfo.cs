using System.Runtime.CompilerServices;

// The tests drive the internal connections, pairing and metadata encoding.
[assembly: InternalsVisibleTo("SymeZa.Tests")]
