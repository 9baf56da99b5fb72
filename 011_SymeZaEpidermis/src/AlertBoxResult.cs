namespace SymeZa.Epidermis
{
    /// <summary>
    /// The badge drawn on an alert's icon. None draws no badge.
    /// </summary>
    public enum AlertBoxType
    {
        None,
        Information,
        Question,
        Warning,
        Critical
    }

    /// <summary>
    /// The alert's buttons, named by role: Default is the one Enter presses, Alternate the one Esc
    /// presses.
    /// </summary>
    public enum AlertBoxButton
    {
        Default,
        Alternate,
        Other
    }

    /// <summary>
    /// What the user chose, with the prompt text and checkbox state at the moment of the choice.
    /// </summary>
    public class AlertBoxResult
    {
        public AlertBoxResult(AlertBoxButton button, string promptText, bool shouldSuppress)
        {
            ButtonClicked = button;
            PromptText = promptText;
            ShouldSuppress = shouldSuppress;
        }

        public AlertBoxButton ButtonClicked { get; private set; }
        public string PromptText { get; private set; }
        public bool ShouldSuppress { get; private set; }
    }
}
