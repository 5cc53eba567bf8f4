using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Pocket;
using QuareTor.Data;
using QuareTor.UI;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

public class DialogueReadingTests
{
    const string Scene = "h9test";

    // Holds a panel the way AdvScreen does: one UpdateFrame a frame, a fresh Draw when it asks.
    sealed class PanelHost : MonoBehaviour
    {
        internal DialoguePanel Panel;
        readonly Font _font = new Font("test");

        void Update()
        {
            if (Panel.UpdateFrame().RequiresRebuild) Redraw();
        }

        internal void Redraw()
        {
            for (int i = transform.childCount - 1; i >= 0; i--) DestroyImmediate(transform.GetChild(i).gameObject);
            Panel.Draw(transform, _font);
        }

        // A click on the window: the full-screen advance hotspot is clear, so it is pressed directly.
        internal void Advance() => transform.Find("DialogueAdvance").GetComponent<Button>().onClick.Invoke();
    }

    static List<DialogueLine> Script(params string[] texts)
    {
        var lines = new List<DialogueLine>();
        foreach (string text in texts)
            lines.Add(new DialogueLine { id = "l" + lines.Count, speaker = DialogueSpeaker.Opponent, text = text });
        return lines;
    }

    static void StartGame() =>
        PlayerHost.Start(typeof(SaveStore).Assembly, Path.Combine(Path.GetTempPath(), "pocket-read-" + Guid.NewGuid().ToString("N")));

    // Binds a timeline and begins as AdvScreen does, with its read record (SaveStore read keys).
    static PanelHost Read(DialogueTimeline timeline)
    {
        var go = new GameObject("DialogueTest", typeof(RectTransform), typeof(Canvas), typeof(GraphicRaycaster));
        // Above the game's own screens, so the pointer lands on the panel.
        go.GetComponent<Canvas>().sortingOrder = 100;
        var host = go.AddComponent<PanelHost>();
        var panel = host.Panel = new DialoguePanel();
        panel.IsLineRead = line => SaveStore.IsRead(SaveStore.ReadKey(Scene, line));
        panel.OnLineEntered = (i, line) => SaveStore.MarkRead(SaveStore.ReadKey(Scene, line));
        typeof(DialoguePanel).GetMethod("BindPlayback", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(panel, new object[] { timeline });
        panel.Begin(host, "私", null, PortraitFacing.Right, null, "相手", null, PortraitFacing.Left, null, null);
        host.Redraw();
        return host;
    }

    static DialogueTimeline Timeline(List<DialogueLine> lines)
    {
        var timeline = new DialogueTimeline();
        timeline.Replace(lines);
        return timeline;
    }

    [Fact]
    public void AdvancingThreeLinesReachesTheEnd()
    {
        StartGame();
        var host = Read(Timeline(Script("一行目です。", "二行目です。", "三行目です。")));
        for (int i = 0; i < 3; i++)
        {
            PlayerHost.Wait(0.6f);
            Assert.Equal(i, host.Panel.LineIndex);
            Assert.Equal(i == 2, host.Panel.Finished);
            host.Advance();
        }
        PlayerHost.Wait(0.3f);
        Assert.Equal(2, host.Panel.LineIndex);
        Assert.True(host.Panel.Finished);
        Assert.Contains("三行目です。", ScreenReader.Look());
    }

    [Fact]
    public void PickContinuesWithTheChosenBranchAndIsRecorded()
    {
        StartGame();
        var lines = Script("どちらへ行く？", "道の先に着いた。");
        lines[0].choices = new List<DialogueChoice>
        {
            new DialogueChoice("左の道", null) { id = "a", tag = "left", lines = Script("左を選んだ。") },
            new DialogueChoice("右の道", null) { id = "b", tag = "right", lines = Script("右を選んだ。") },
        };
        var timeline = Timeline(lines);
        var picks = new List<(int, int)>();
        // AdvPlaybackSession journals each pick through this hook; replaying a save applies them again.
        timeline.BeforePick = (line, n) => picks.Add((line, n));
        var host = Read(timeline);
        PlayerHost.Wait(1.5f);
        Assert.True(ScreenReader.Click("右の道"));
        PlayerHost.Wait(1f);

        Assert.Equal(1, host.Panel.LineIndex);
        Assert.Contains("右を選んだ。", ScreenReader.Look());
        Assert.Equal(new[] { (0, 1) }, picks);
        Assert.Contains(0, timeline.ChoiceDone);
        Assert.True(host.Panel.HasTag("right"));
        Assert.False(host.Panel.HasTag("left"));
        host.Advance();
        PlayerHost.Wait(0.6f);
        Assert.Equal("道の先に着いた。", timeline.Lines[host.Panel.LineIndex].text);
        Assert.True(host.Panel.Finished);
    }
}
