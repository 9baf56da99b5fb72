using System.Runtime.CompilerServices;

// The tests drive the sender's engine classes (Settings, AudioChain, SourceInterface, MetadataController).
[assembly: InternalsVisibleTo("SymeZa.Tests")]
