namespace QuareTor.Data {
/// <summary>
/// Per-slot dialogue stage state (CG, filter, ken-burns handled in UI).
///
/// Generic over the sprite type so the same transition rules (incl. filter /
/// loop persistence) are shared by the UGUI runner (<c>Sprite</c>) and the UITK
/// stage (<c>Texture2D</c>). Assigning a new image makes that sprite active.
/// </summary>
public struct DialogueStageState<T> where T : class {
    public T Cg;
    public T CgImage;
    public T Background;
    public T Standee;
    public bool InCg => Cg != null;
    public bool BlankCg;
    /// <summary>Screen filter (`ScreenFilter` tag), e.g. monochrome window. Persists until changed.</summary>
    public string Filter;
    /// <summary>Looping SE / movie per channel (0 = `SOUND_LOOP`, 1 = `SOUND_LOOP2`).</summary>
    public string Loop0;
    public string Loop1;
    public string Loop(int channel) => channel == 1 ? Loop1 : Loop0;

    /// <summary>
    /// A null source returns this state unchanged, even for clears, filter and loop changes.
    /// </summary>
    public DialogueStageState<T> Apply(T source, DialogueStageChange change) {
        var result = this;
        if (source == null)
            return result;

        // Clear wins over HasCg and BlankCg when several are set.
        if (change.ClearCg) {
            result.CgImage = result.Cg = null;
            result.BlankCg = false;
        } else if (change.HasCg) {
            result.CgImage = source;
            result.Cg = source;
            result.BlankCg = false;
        } else if (change.BlankCg) {
            // Blank alone shows in the CG layer.
            result.Cg = source;
            result.BlankCg = true;
        }

        if (change.HasBackground)
            result.Background = source;

        if (change.HasStandee)
            result.Standee = source;

        // ClearFilter wins over a new filter; an empty Filter leaves the current one.
        if (change.ClearFilter)
            result.Filter = null;
        else if (!string.IsNullOrEmpty(change.Filter))
            result.Filter = change.Filter;

        // LoopStop wins over a new Loop. Any channel other than 1 writes Loop0.
        if (change.LoopStop || !string.IsNullOrEmpty(change.Loop)) {
            var clip = change.LoopStop ? null : change.Loop;
            if (change.LoopChannel == 1)
                result.Loop1 = clip;
            else
                result.Loop0 = clip;
        }

        return result;
    }
}

public struct DialogueStageChange {
    public bool HasCg;
    public bool BlankCg;
    public bool ClearCg;
    public bool HasBackground;
    public bool HasStandee;
    public bool ClearFilter;
    public bool LoopStop;
    public string Filter;
    public string Loop;
    public int LoopChannel;
}
}
