namespace QuareTor.UI
{
    /// <summary>DialoguePanel の 1 フレーム分の結果。</summary>
    public readonly struct DialogueUpdateResult
    {
        public bool RequiresRebuild { get; }

        // Only the rebuild flag is read, so the other three are not kept.
        public DialogueUpdateResult(bool requiresRebuild, bool lineChanged, bool choiceResolved, bool finishQueued)
        {
            RequiresRebuild = requiresRebuild;
        }
    }
}
