/*
 * Plays the opening by keyboard, then checks what follows it. ReadIntroToTheMap boots, starts a
 * new game, reads the intro with Return, takes its choice and waits for the destination map. The
 * tests then check the map and its menu, that a destination ends on the trial text and returns to
 * the title, and that read lines and play time are written to disk.
 */
using System;
using System.IO;
using System.Linq;
using Pocket;
using QuareTor.UI;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

public class StartAndReadingTests
{
    static bool Shows(string text) => ScreenReader.Look().Any(s => s.Contains(text));

    /// <summary>
    /// Step presses one key and then waits, one second unless told otherwise.
    /// </summary>
    static void Step(KeyCode key, float wait = 1f) { PlayerHost.Press(key); PlayerHost.Wait(wait); }

    // Title, はじめから, then the intro read with Return; the choice is taken with ↓ and Return.
    static string ReadIntroToTheMap()
    {
        string root = Path.Combine(Path.GetTempPath(), "pocket-start-" + Guid.NewGuid().ToString("N"));
        PlayerHost.Start(typeof(PocketBoot).Assembly, root);
        PlayerHost.Wait(7f);
        Assert.True(ScreenReader.Click("はじめから"));
        PlayerHost.Wait(3f);
        Assert.True(Shows("放課後の教室。"));
        Step(KeyCode.Return);
        Assert.Contains("ミサキ", ScreenReader.Look());
        Step(KeyCode.Return);
        Assert.Contains("ユウ", ScreenReader.Look());
        Step(KeyCode.Return, 2f);
        Assert.Contains("[もちろん]", ScreenReader.Look());
        Assert.Contains("[まだ迷ってる]", ScreenReader.Look());
        // ↓ moves the choice selection before Return takes it.
        Step(KeyCode.DownArrow, 0.2f);
        Step(KeyCode.Return, 1.5f);
        // The branch's only line lingers for the joining section's wait, then the section goes on.
        Assert.True(Shows("よかった。じゃあ、さっそく始めようか。"));
        PlayerHost.Wait(3f);
        Assert.True(Shows("どこで会うかは、あなたが決めて。"));
        Step(KeyCode.Return);
        // The last Return leaves the intro, and the six-second wait covers the change to the map.
        Step(KeyCode.Return, 6f);
        return root;
    }

    [Fact]
    public void NewGameReadsTheIntroAndItsChoiceThenShowsTheMap()
    {
        ReadIntroToTheMap();
        var screen = ScreenReader.Look();
        Assert.Contains("呼び出し先", screen);
        // Each destination is listed as a button under its label.
        foreach (var scene in PocketContent.Current.Destinations)
            Assert.Contains("[" + scene.label + "]", screen);
        // The first Escape opens a menu with 閉じる, and the second Escape closes it.
        PlayerHost.Press(KeyCode.Escape);
        PlayerHost.Wait(1f);
        Assert.Contains("[閉じる]", ScreenReader.Look());
        PlayerHost.Press(KeyCode.Escape);
        PlayerHost.Wait(1f);
        Assert.DoesNotContain("[閉じる]", ScreenReader.Look());
    }

    [Fact]
    public void DestinationEndsOnTheTrialTextAndReturnsToTheTitle()
    {
        ReadIntroToTheMap();
        Assert.True(ScreenReader.Click("自宅"));
        PlayerHost.Wait(3f);
        var bgm = GlobalRuntime.Instance.GetComponents<AudioSource>().Single(s => s.isPlaying);
        // Entering 自宅 switches BGM to the clip named "jitaku" at the scaled profile volume.
        Assert.Equal("jitaku", bgm.clip.name);
        Assert.Equal(GameSettings.BgmScaled(UiSfx.Profile.BgmVolume), bgm.volume, 3);
        for (int i = 0; i < 3; i++) Step(KeyCode.Return, 2f);
        // Only the first line of EndText is matched, since the screen lists text line by line.
        Assert.True(Shows(PocketEdition.EndText.Split('\n')[0]));
        PlayerHost.Wait(2f);
        Assert.True(ScreenReader.Click("タイトルへ戻る"));
        PlayerHost.Wait(6f);
        Assert.Contains("[はじめから]", ScreenReader.Look());
        // つづきから is enabled after the trip, so a save was written along the way.
        Assert.Contains("[つづきから]", ScreenReader.Look());
    }

    [Fact]
    public void ReadLinesAndPlayTimeAreKept()
    {
        string root = ReadIntroToTheMap();
        var first = Scenario.Load("intro").Section("start").lines[0];
        // The save folder sits under the root at trial/save.
        string dir = Path.Combine(root, "trial", "save");
        // ReadKey gives the key for one line of one scene, and the intro's first line must be
        // among the keys read from system.json.
        Assert.Contains(SaveStore.ReadKey("intro", first), SaveStore.ReadKeysFromFile(Path.Combine(dir, "system.json")));
        var auto = GameSaveData.Parse(File.ReadAllText(Path.Combine(dir, "autosave.json")));
        // The autosave's play time must fall between 5 and 60 seconds, bracketing the time spent
        // waiting.
        Assert.InRange(auto.playSeconds, 5, 60);
    }
}
