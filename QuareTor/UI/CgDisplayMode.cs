namespace QuareTor.UI
{
    /// <summary>How event pictures (CG) are shown. The number is the settings index.</summary>
    public enum CgDisplayMode
    {
        /// <summary>Over the whole screen, hiding the standees.</summary>
        Full,
        /// <summary>Fitted inside the screen, hiding the standees.</summary>
        Fit,
        /// <summary>Not shown and not loaded.</summary>
        Off,
    }
}
