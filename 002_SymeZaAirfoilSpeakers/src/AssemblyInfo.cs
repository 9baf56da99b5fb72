using System.Runtime.CompilerServices;

// The tests drive the receiver's engine classes (AudioController, AudioProviderManager, Settings).
[assembly: InternalsVisibleTo("SymeZa.Tests")]
