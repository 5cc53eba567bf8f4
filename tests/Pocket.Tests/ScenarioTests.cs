using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Pocket;
using QuareTor.Data;
using QuareTor.UI;
using UnityEngine;
using Xunit;

public class ScenarioTests
{
    // Registers the product as the game does at start (Scenario.Build resolves casts through it).
    static void StartGame() =>
        PlayerHost.Start(typeof(Scenario).Assembly, Path.Combine(Path.GetTempPath(), "pocket-scn-" + Guid.NewGuid().ToString("N")));

    static string Text(string id) => Resources.Load<TextAsset>("Scenario/" + id)?.text;

    [Fact]
    public void ShippedContentLoadsAndPassesEveryCheck()
    {
        StartGame();
        var content = PocketContent.Current;
        Assert.Equal(4, content.Destinations.Count);
        Assert.False(content.FindScene(content.IntroId).destination);
        foreach (var scene in content.Scenes)
        {
            var loaded = Scenario.Load(scene.id);
            Assert.Equal(scene.id, loaded.id);
            Assert.Equal(1, loaded.scriptRevision);
            Assert.Empty(ScenarioValidator.Validate(Scenario.LoadData(scene.id)));
            Assert.Empty(ScenarioKeys.Validate(Text(scene.id)));
        }
        Assert.Empty(content.ValidateScripts(Scenario.LoadData, Text));
        Assert.Empty(content.ValidateAssets(Scenario.LoadData, path => Resources.Load<UnityEngine.Object>(path) != null));
        Assert.Empty(Flow.Definition().Inspect());
        Assert.Null(Scenario.LoadData("nowhere"));
    }

    [Fact]
    public void TrialDestinationEndsOnEndTextWhereItsCutLineStood()
    {
        StartGame();
        foreach (var cut in PocketEdition.CutLines)
        {
            var full = Scenario.LoadData(cut.Key);
            var section = full.sections.Single(s => s.lines.Any(l => l.id == cut.Value));
            int at = section.lines.FindIndex(l => l.id == cut.Value);

            var played = Scenario.Load(cut.Key).Section(section.id);
            Assert.Equal(at + 1, played.lines.Count);
            Assert.Equal(PocketEdition.EndLine, played.lines[at].id);
            Assert.Equal(PocketEdition.EndText, played.lines[at].text);
            Assert.Null(played.next);
            Assert.DoesNotContain(played.lines, l => l.choices?.Count > 0);
        }
        // The intro is played as written.
        Assert.Equal(Scenario.LoadData("intro").sections.Count, Scenario.Load("intro").sections.Count);
    }

    static DialogueLine Line(string text) => new DialogueLine { id = text, text = text };

    [Fact]
    public void TimelineContinuesReplacesAndPicksAsReplayExpects()
    {
        StartGame();
        var intro = Scenario.Load("intro");
        var start = intro.Section(intro.entry);
        int ask = start.lines.FindIndex(l => l.choices != null);
        var timeline = new DialogueTimeline();
        var picks = new List<(int, int)>();
        timeline.BeforePick = (line, n) => picks.Add((line, n));
        timeline.Replace(new List<DialogueLine>(start.lines));

        // A jump is left for the host, which continues with the target after the choice line.
        timeline.Index = ask;
        var choice = start.lines[ask].choices[1];
        timeline.Pick(choice);
        Assert.Equal(new[] { (ask, 1) }, picks);
        Assert.Contains(ask, timeline.ChoiceDone);
        Assert.Equal("hesitate", timeline.PendingJump);
        timeline.Continue(intro.Section(choice.jumpTo).lines);
        Assert.Equal(start.lines.Take(ask + 1).Concat(intro.Section("hesitate").lines), timeline.Lines);

        // Continue drops what followed the current line; Replace starts over.
        timeline.Index = 1;
        timeline.Continue(new List<DialogueLine> { Line("x") });
        Assert.Equal(new[] { start.lines[0], start.lines[1] }, timeline.Lines.Take(2));
        Assert.Equal(3, timeline.Lines.Count);
        Assert.DoesNotContain(ask, timeline.ChoiceDone);
        timeline.Tags.Add("t");
        timeline.ChoiceDone.Add(0);
        timeline.Replace(new List<DialogueLine> { Line("a"), Line("b") });
        Assert.Equal(0, timeline.Index);
        Assert.Empty(timeline.Tags);
        Assert.Empty(timeline.ChoiceDone);
        Assert.Null(timeline.PendingJump);

        // An inline choice splices its lines after the choice line and records its tag.
        timeline.Lines[0].choices = new List<DialogueChoice>
        {
            new DialogueChoice("はい", null) { tag = "yes", lines = new List<DialogueLine> { Line("y") } },
        };
        timeline.Pick(timeline.Lines[0].choices[0]);
        Assert.Equal(new[] { "a", "y", "b" }, timeline.Lines.Select(l => l.text));
        Assert.Equal(new[] { "yes" }, timeline.Tags);
        Assert.Null(timeline.PendingJump);

        // Stage state: a value set on one line holds until a later line changes it.
        var lines = new List<DialogueLine> { Line("0"), Line("1"), Line("2"), Line("3") };
        lines[0].backgroundLoader = () => null;
        lines[1].cgLoader = () => null;
        lines[1].loopId = "rain";
        lines[1].loopChannel = 1;
        lines[3].clearCg = true;
        timeline.Replace(lines);
        Assert.Same(lines[0], timeline.States.At(lines, 2).Background);
        Assert.Same(lines[1], timeline.States.At(lines, 2).Cg);
        Assert.Equal("rain", timeline.States.At(lines, 2).Loop(1));
        Assert.Null(timeline.States.At(lines, 3).Cg);
        Assert.Null(timeline.States.At(lines, 0).Cg);
    }
}
