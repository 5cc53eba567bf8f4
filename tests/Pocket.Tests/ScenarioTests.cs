/*
 * Checks the shipped scenario content and how the trial edition plays it. Every scene is loaded
 * and run through each validator, which must report nothing. For each cut line, the played section
 * must stop at the edition's end line. Load returns the script as played and LoadData returns it
 * as stored, and the tests compare the two.
 */
using System;
using System.IO;
using System.Linq;
using Pocket;
using UnityEngine;
using Xunit;

public class ScenarioTests
{
    // Registers the product as the game does at start (Scenario.Build resolves casts through it).
    static void StartGame() =>
        PlayerHost.Start(typeof(Scenario).Assembly, Path.Combine(Path.GetTempPath(), "pocket-scn-" + Guid.NewGuid().ToString("N")));

    /// <summary>
    /// The ?. returns null instead of throwing when the resource is missing.
    /// </summary>
    static string Text(string id) => Resources.Load<TextAsset>("Scenario/" + id)?.text;

    [Fact]
    public void ShippedContentLoadsAndPassesEveryCheck()
    {
        StartGame();
        var content = PocketContent.Current;
        // There are four destinations, and the intro scene is not one of them.
        Assert.Equal(4, content.Destinations.Count);
        Assert.False(content.FindScene(content.IntroId).destination);
        foreach (var scene in content.Scenes)
        {
            var loaded = Scenario.Load(scene.id);
            Assert.Equal(scene.id, loaded.id);
            Assert.Equal(1, loaded.scriptRevision);
            // ScenarioValidator checks the parsed data, while ScenarioKeys checks the raw JSON
            // text for key names.
            Assert.Empty(ScenarioValidator.Validate(Scenario.LoadData(scene.id)));
            Assert.Empty(ScenarioKeys.Validate(Text(scene.id)));
        }
        Assert.Empty(content.ValidateScripts(Scenario.LoadData, Text));
        Assert.Empty(content.ValidateAssets(Scenario.LoadData, path => Resources.Load<UnityEngine.Object>(path) != null));
        Assert.Empty(Flow.Definition().Inspect());
        // An unknown id gives null rather than an exception.
        Assert.Null(Scenario.LoadData("nowhere"));
    }

    [Fact]
    public void TrialDestinationEndsOnEndTextWhereItsCutLineStood()
    {
        StartGame();
        // Each entry maps a scene id (Key) to the id of the line where the trial cuts it (Value).
        foreach (var cut in PocketEdition.CutLines)
        {
            var full = Scenario.LoadData(cut.Key);
            // Single also asserts that the cut line belongs to exactly one section.
            var section = full.sections.Single(s => s.lines.Any(l => l.id == cut.Value));
            int at = section.lines.FindIndex(l => l.id == cut.Value);

            var played = Scenario.Load(cut.Key).Section(section.id);
            // For example, if the cut line stood at index 4, the played section has 5 lines. The
            // fifth is EndLine carrying EndText, with no next section and no choices anywhere.
            Assert.Equal(at + 1, played.lines.Count);
            Assert.Equal(PocketEdition.EndLine, played.lines[at].id);
            Assert.Equal(PocketEdition.EndText, played.lines[at].text);
            Assert.Null(played.next);
            Assert.DoesNotContain(played.lines, l => l.choices?.Count > 0);
        }
        // The intro is played as written.
        Assert.Equal(Scenario.LoadData("intro").sections.Count, Scenario.Load("intro").sections.Count);
    }
}
