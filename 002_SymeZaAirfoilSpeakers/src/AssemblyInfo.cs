using System.Reflection;
using System.Runtime.CompilerServices;

// The suite's version (README), read by About, the log header and the update check.
[assembly: AssemblyVersion("5.8.0.0")]
[assembly: AssemblyInformationalVersion("5.8.0.0")]

// The tests drive the receiver's engine classes (AudioController, AudioProviderManager, Settings).
[assembly: InternalsVisibleTo("SymeZa.Tests")]
