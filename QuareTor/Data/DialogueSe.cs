namespace QuareTor.Data {
/// <summary>Built-in accent sound of a line.</summary>
public enum DialogueSe {
    None,
    Impact,
    Sting,
    Open,
    Mystic,
}
}
