using System;
using UnityEngine;
using UnityEngine.Video;
namespace QuareTor.Data {
/// <summary>
/// Animated CG motion — additive alternative to <see cref="UnityEngine.Sprite"/>.
/// Set either <see cref="frames"/> (frame-by-frame) or <see cref="clip"/> (video).
/// </summary>
[Serializable]
public sealed class DialogueCgMotion {
    public Sprite[] frames;
    public VideoClip clip;
    public float fps = 8f;

    /// <summary>
    /// Checked before frames, so a motion with both a clip and frames counts as video.
    /// </summary>
    public bool IsVideo => clip != null;
    public bool IsFrames => frames is { Length: > 0 };
    /// <summary>
    /// Null when there are no frames, including for a video-only motion.
    /// </summary>
    public Sprite Still => IsFrames ? frames[0] : null;
}
}
