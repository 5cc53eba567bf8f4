/*
 * Tests the help and settings reached from the scene menu, and the destructive entries on the
 * title. StartReading boots, starts a new game and returns the reading screen. The help closes by
 * its button and by its backdrop. A larger reading size reaches the open text window. Deleting all
 * play data empties the save folder and disables つづきから. Quitting takes a confirmation.
 */
using System;
using System.IO;
using System.Linq;
using Pocket;
using QuareTor.UI;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

public class SettingsHelpTitleTests
{
    static string Root() => Path.Combine(Path.GetTempPath(), "pocket-j14-" + Guid.NewGuid().ToString("N"));

    static void StartAtTitle(string root)
    {
        PlayerHost.Start(typeof(PocketBoot).Assembly, root);
        PlayerHost.Wait(7f);
    }

    // はじめから, then the first line of the intro.
    static AdvScreen StartReading()
    {
        StartAtTitle(Root());
        Assert.True(ScreenReader.Click("はじめから"));
        PlayerHost.Wait(3f);
        // This returns the AdvScreen showing the intro's first line, for tests that inspect its
        // text objects.
        return UnityEngine.Object.FindAnyObjectByType<AdvScreen>();
    }

    static bool Shows(string text) => ScreenReader.Look().Any(s => s.Contains(text));

    [Fact]
    public void HelpFromTheSceneMenuShowsItsRowsAndClosesByButtonAndBackdrop()
    {
        StartReading();
        // Escape while reading opens the scene menu, which lists 操作説明.
        PlayerHost.Press(KeyCode.Escape);
        PlayerHost.Wait(1f);
        Assert.True(ScreenReader.Click("操作説明"));
        PlayerHost.Wait(1f);
        var screen = ScreenReader.Look();
        Assert.Contains("よみすすめ", screen);
        Assert.Contains("システム", screen);
        // This is the text of the first system row for the touch input profile, taken from the
        // second tuple item.
        Assert.Contains(UiInputHelp.System(UiInputProfile.Touch)[0].Item2, screen);
        Assert.True(ScreenReader.Click("閉じる"));
        PlayerHost.Wait(1f);
        Assert.False(Shows("よみすすめ"));

        PlayerHost.Press(KeyCode.Escape);
        PlayerHost.Wait(1f);
        Assert.True(ScreenReader.Click("操作説明"));
        PlayerHost.Wait(1f);
        // A click on the backdrop outside the panel closes the help.
        Assert.True(ScreenReader.Click("OverlayCurtain"));
        PlayerHost.Wait(1f);
        Assert.False(Shows("よみすすめ"));
        // After the help closes, the reading screen's 履歴 button is listed again.
        Assert.Contains("[履歴]", ScreenReader.Look());
    }

    // The body is built at its window's size: a larger reading size shows once the settings close.
    [Fact]
    public void ReadingSizeReachesTheOpenWindow()
    {
        var adv = StartReading();
        // Body finds the only text that starts with 放課後, the intro's first line, and reads its
        // font size on each call.
        float Body() => adv.GetComponentsInChildren<TMP_Text>().Single(t => t.text.StartsWith("放課後")).fontSize;
        float before = Body();
        PlayerHost.Press(KeyCode.Escape);
        PlayerHost.Wait(1f);
        Assert.True(ScreenReader.Click("設定"));
        PlayerHost.Wait(1f);
        Assert.True(ScreenReader.Click("文字の大きさ＋"));
        Assert.True(ScreenReader.Click("閉じる"));
        PlayerHost.Wait(1f);
        // Only the direction is checked, not the new size.
        Assert.True(Body() > before);
    }

    [Fact]
    public void DeletingAllPlayDataEmptiesTheSavesAndDisablesContinueThenQuitEnds()
    {
        var root = Root();
        PlayerHost.Start(typeof(PocketBoot).Assembly, root);
        // The slot is written before the title appears, so the title finds a save and enables
        // つづきから.
        SaveStore.WriteGameSlot(1, new GameSaveData
        {
            label = "one",
            progress = new GameProgressData { flowId = "pocket.main", stepId = "destinations", stepKind = "hub", visit = 1 },
        });
        // The game restarts on the same root, so the slot written above is kept.
        StartAtTitle(root);
        Assert.Contains("[つづきから]", ScreenReader.Look());

        Assert.True(ScreenReader.Click("設定"));
        PlayerHost.Wait(1f);
        Assert.True(ScreenReader.Click("セーブデータを削除"));
        PlayerHost.Wait(1f);
        Assert.True(Shows("セーブデータを削除しますか？"));
        // Saves still exist while the confirmation is open; only 削除する removes them.
        Assert.True(SaveStore.AnySaveExists());
        Assert.True(ScreenReader.Click("削除する"));
        PlayerHost.Wait(0.5f);
        Assert.True(Shows("セーブデータを削除しました"));
        Assert.False(SaveStore.AnySaveExists());
        // The folder itself remains but holds no files.
        Assert.Empty(Directory.GetFiles(SaveStore.SaveDirectory));
        var screen = ScreenReader.Look();
        Assert.Contains("つづきから", screen);
        Assert.DoesNotContain("[つづきから]", screen);

        Assert.True(ScreenReader.Click("設定"));
        PlayerHost.Wait(1f);
        Assert.True(ScreenReader.Click("ゲームを終了"));
        PlayerHost.Wait(1f);
        // ゲームを終了 alone only asks for confirmation; the quit request follows 終了する.
        Assert.False(PlayerHost.QuitRequested);
        Assert.True(ScreenReader.Click("終了する"));
        Assert.True(PlayerHost.QuitRequested);
    }
}
