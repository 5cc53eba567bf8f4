namespace QuareTor.UI
{
    internal enum DialogueChoiceAction { None, Show, Resolve }

    internal struct DialogueChoiceDecision
    {
        internal DialogueChoiceAction Action;
        internal int Index;
    }

    /// <summary>
    /// Line choices: shown once when they become pending, then a pick is highlighted for the hold
    /// and resolved when it ends. -1 marks no pick.
    /// </summary>
    internal sealed class DialogueChoiceState
    {
        internal int Picked = -1, Highlight = -1;
        internal float HoldUntil;
        private bool _shown;

        /// <summary>Only the first pick counts until it is resolved.</summary>
        internal bool Select(int pick, float now, float holdSec)
        {
            if (Picked >= 0) return false;
            Picked = Highlight = pick;
            HoldUntil = now + holdSec;
            return true;
        }

        internal DialogueChoiceDecision Tick(bool pending, int count, float now)
        {
            var decision = new DialogueChoiceDecision { Index = -1 };
            if (!pending || Picked >= count)
            {
                Reset();
                return decision;
            }
            if (!_shown)
            {
                _shown = true;
                decision.Action = DialogueChoiceAction.Show;
                return decision;
            }
            if (Picked < 0 || now < HoldUntil) return decision;
            decision.Action = DialogueChoiceAction.Resolve;
            decision.Index = Picked;
            // A later choice line shows its own choices afresh.
            Reset();
            return decision;
        }

        internal void Reset()
        {
            Picked = Highlight = -1;
            HoldUntil = 0f;
            _shown = false;
        }
    }
}
