namespace Barnstormer.Game
{
    // The screens the flow moves through, from boot to the results.
    // Pure data, no engine references.
    public enum FlowState
    {
        /// <summary>
        /// Order matters only if values are stored or compared; appending new states keeps existing
        /// values.
        /// </summary>
        Boot,
        Title,
        DuelIntro,
        Duel,
        DuelEnd,
        DuelResult,
        RunResult,
        Loading,
        Briefing,
        Letter,
    }
}
