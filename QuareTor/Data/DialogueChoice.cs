using System.Collections.Generic;
namespace QuareTor.Data {
/// <summary>
/// One answer of a choice line: either a jump to another section (<see cref="jumpTo"/>) or
/// lines spliced in after the choice line (<see cref="lines"/>).
/// </summary>
public sealed class DialogueChoice {
    public string id;
    public string label;
    public string jumpTo;
    /// <summary>Mark added to the timeline's tags when picked.</summary>
    public string tag;
    public List<DialogueLine> lines;

    public DialogueChoice(string label, string jumpTo) {
        this.label = label;
        this.jumpTo = jumpTo;
    }
}
}
