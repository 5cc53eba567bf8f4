namespace QuareTor.Data {
/// <summary>Who speaks a line. The number is part of the read-mark key, so the order stays.</summary>
public enum DialogueSpeaker {
    Player,
    Opponent,
    Narrator,
}
}
