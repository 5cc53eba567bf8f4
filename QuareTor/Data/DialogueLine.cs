using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
namespace QuareTor.Data {
/// <summary>
/// One line of a conversation with its staging. Compared by reference (used as a key), so
/// Equals is not overridden.
/// </summary>
public sealed class DialogueLine {
    /// <summary>Stable id from the script; matches saves after edits.</summary>
    public string id;
    public DialogueSpeaker speaker;
    public string text;
    public List<DialogueChoice> choices;
    /// <summary>Typing speed factor; 0 means normal.</summary>
    public float textSpeed;

    public string voiceId;
    public float voiceVolume = 1f;
    public string seId;
    public float seVolume = 1f;
    public DialogueSe se;
    public DialogueFx fx;

    // Stage: each set value stays until a later line changes it (DialogueStageState).
    public Func<Sprite> backgroundLoader;
    public Func<IEnumerator> backgroundWarmup;
    public string backgroundResourcePath;
    public Sprite cg;
    public Func<Sprite> cgLoader;
    public Func<IEnumerator> cgWarmup;
    public string cgResourcePath;
    public bool blankCg;
    public bool clearCg;
    public string filter;
    public bool clearFilter;
    public string loopId;
    public bool loopStop;
    /// <summary>Loop channel, 0 or 1.</summary>
    public int loopChannel;

    /// <summary>Standee shown from this line on, "chara/state".</summary>
    public string lineStandeeId;
    public Sprite lineStandee;
    public Sprite[] lineStandeeFrames;
    public bool HasLineStandee => !string.IsNullOrEmpty(lineStandeeId);

    public bool soloCenter;
    public bool flipped;
    public float sceneFadeOut;
    public float sceneFadeIn;

    // Standee entrance: enter is fade/slide/fadeSlide, enterWho opp/me/both.
    public string enter;
    public string enterFrom;
    public string enterWho;
    public float enterDelay;
    public float enterSec;
    public bool HasEnter => !string.IsNullOrEmpty(enter);
}
}
