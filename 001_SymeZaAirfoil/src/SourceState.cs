/*
 * Declares matching three-value states for speakers and sources, where Inactive, declared first,
 * is the default value.
 */
namespace SymeZa.Airfoil
{
    internal enum SpeakerState
    {
        Inactive,
        PendingActive,
        Active
    }
    internal enum SourceState
    {
        Inactive,
        PendingActive,
        Active
    }

}
