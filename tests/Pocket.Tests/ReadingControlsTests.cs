using System;
using System.IO;
using Pocket;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

// The reading controls and the backlog, in the intro scene as a player meets them.
public class ReadingControlsTests
{
    const string Line0 = "放課後の教室。窓の外から、部活の声が遠く聞こえる。";
    const string Line1 = "やっと来たね。待ちくたびれたよ。";
    const string Line2 = "ごめん、ホームルームが長引いて。";
    const string Hesitate = "そっか。でも、話だけでも聞いてほしいな。";

    static void NewGame()
    {
        PlayerHost.Start(typeof(PocketBoot).Assembly, Path.Combine(Path.GetTempPath(), "pocket-controls-" + Guid.NewGuid().ToString("N")));
        PlayerHost.Wait(7f);
        Assert.True(ScreenReader.Click("はじめから"));
        PlayerHost.Wait(3f);
        Assert.Contains(Line0, ScreenReader.Look());
    }

    static void Next(float wait = 1.5f)
    {
        PlayerHost.Press(KeyCode.Return);
        PlayerHost.Wait(wait);
    }

    [Fact]
    public void AutoAdvancesWithoutInput()
    {
        NewGame();
        PlayerHost.Press(KeyCode.A);
        PlayerHost.Wait(0.5f);
        Assert.Contains("[オート再生中]", ScreenReader.Look());
        PlayerHost.Wait(5f);
        Assert.Contains(Line1, ScreenReader.Look());
    }

    [Fact]
    public void SkipStopsAtTheFirstUnreadLine()
    {
        NewGame();
        Next();
        // Back to the title (autosaved), then a new game: the first two lines are now read.
        PlayerHost.Press(KeyCode.Escape);
        PlayerHost.Wait(1f);
        Assert.True(ScreenReader.Click("タイトルへ戻る"));
        PlayerHost.Wait(1f);
        Assert.True(ScreenReader.Click("タイトルへ戻る"));
        PlayerHost.Wait(4f);
        Assert.True(ScreenReader.Click("はじめから"));
        PlayerHost.Wait(3f);
        // Opening the log stops the skip, and its pill says so.
        Assert.True(ScreenReader.Click("スキップ"));
        PlayerHost.Wheel(1f);
        PlayerHost.Wait(1f);
        Assert.Contains("(スキップ OFF)", ScreenReader.Look());
        PlayerHost.Press(KeyCode.Escape);
        PlayerHost.Wait(1f);
        Assert.True(ScreenReader.Click("スキップ"));
        PlayerHost.Wait(2f);
        var screen = ScreenReader.Look();
        Assert.Contains(Line2, screen);
        Assert.Contains("[スキップ OFF]", screen);
        // An unread line that ends its section: skip stops on it, and the next section waits.
        Next();
        Assert.True(ScreenReader.Click("まだ迷ってる"));
        Assert.True(GameObject.Find("UiSfx").GetComponent<AudioSource>().isPlaying);
        PlayerHost.Wait(1.5f);
        Assert.True(ScreenReader.Click("スキップ"));
        PlayerHost.Wait(0.5f);
        screen = ScreenReader.Look();
        Assert.Contains(Hesitate, screen);
        Assert.Contains("[スキップ OFF]", screen);
    }

    [Fact]
    public void BacklogListsReadLinesAndARowJumpRollsTheSceneBack()
    {
        NewGame();
        Next(); Next(); Next();
        Assert.True(ScreenReader.Click("もちろん"));
        PlayerHost.Wait(2f);
        PlayerHost.Wheel(1f);
        PlayerHost.Wait(1f);
        var log = ScreenReader.Look();
        Assert.Contains("会話ログ", log);
        int row = log.IndexOf("[ユウ]");
        Assert.True(row > log.IndexOf(Line1));
        Assert.Equal(Line2, log[row + 1]);
        Assert.Contains("よかった。じゃあ、さっそく始めようか。", log);
        // The player's row, then ここから再開: the scene is back at that line, the pick after it undone.
        Assert.True(ScreenReader.Click("ユウ"));
        Assert.True(ScreenReader.Click("ここから再開"));
        PlayerHost.Wait(3f);
        var screen = ScreenReader.Look();
        Assert.DoesNotContain("会話ログ", screen);
        Assert.Contains(Line2, screen);
        Next();
        Assert.Contains("[まだ迷ってる]", ScreenReader.Look());
    }
}
