namespace QuareTor.UI
{
    /// <summary>
    /// One-shot requests raised by the pills, the advance hotspot and keys; each is consumed once
    /// by DialoguePanel or the host. -1 marks an unset line or pick.
    /// </summary>
    internal sealed class DialogueRequests
    {
        internal bool Advance, AutoToggle, Skip, Finish, Menu, Hide, VoiceRepeat;
        internal bool CgDisplayToggle, CgDisplayMenu, BacklogToggle, BacklogClose;
        internal int BacklogLine = -1, CgDisplayPick = -1;

        /// <summary>
        /// Hands the host the menu pill, a queued finish (only when accepted) or a backlog jump
        /// with its line, consuming the one returned.
        /// </summary>
        internal DialoguePanel.HostAction TakeHost(bool acceptFinish, out int backlogLine)
        {
            backlogLine = -1;
            if (Menu)
            {
                Menu = false;
                return DialoguePanel.HostAction.Menu;
            }
            if (acceptFinish && Finish)
            {
                Finish = false;
                return DialoguePanel.HostAction.Finish;
            }
            if (BacklogLine >= 0)
            {
                backlogLine = BacklogLine;
                BacklogLine = -1;
                return DialoguePanel.HostAction.Backlog;
            }
            return DialoguePanel.HostAction.None;
        }

        /// <summary>読み進めの要求だけを捨てる。ログからの飛び先 (BacklogLine) は残す。</summary>
        internal void ClearReading()
        {
            Advance = AutoToggle = Skip = VoiceRepeat = CgDisplayToggle = false;
        }

        /// <summary>
        /// Drops everything the reading window raised; the host's Menu, Finish and BacklogLine
        /// stay for the host to take.
        /// </summary>
        internal void ClearDialogue()
        {
            ClearReading();
            Hide = CgDisplayMenu = BacklogToggle = BacklogClose = false;
            CgDisplayPick = -1;
        }

        internal void Reset()
        {
            ClearDialogue();
            Menu = Finish = false;
            BacklogLine = -1;
        }
    }
}
