namespace QuareTor.Data {
/// <summary>Visual accent played when a line is entered.</summary>
public enum DialogueFx {
    None,
    LungeLeft,
    LungeRight,
    ShakePlayer,
    LightShakePlayer,
    ShakeOpponent,
    HitOpponent,
}
}
