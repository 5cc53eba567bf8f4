namespace QuareTor.UI
{
    /// <summary>DialoguePanel の 1 フレーム分の結果。</summary>
    public readonly struct DialogueUpdateResult
    {
        public bool RequiresRebuild { get; }
        public bool LineChanged { get; }
        public bool ChoiceResolved { get; }
        public bool FinishQueued { get; }

        public DialogueUpdateResult(bool requiresRebuild, bool lineChanged, bool choiceResolved, bool finishQueued)
        {
            RequiresRebuild = requiresRebuild;
            LineChanged = lineChanged;
            ChoiceResolved = choiceResolved;
            FinishQueued = finishQueued;
        }
    }
}
