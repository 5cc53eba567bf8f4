using System;
using System.IO;
using System.Linq;
using System.Threading;
using Pocket;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

// The scene menu, slot window, load and autosave jobs, played as a user does.
public class SaveLoadJobTests
{
    const string Hesitated = "そっか。でも、話だけでも聞いてほしいな。";

    // Starts (or restarts) the game on root and waits for the title.
    static string StartAtTitle(string root = null)
    {
        root = root ?? Path.Combine(Path.GetTempPath(), "pocket-slots-" + Guid.NewGuid().ToString("N"));
        PlayerHost.Start(typeof(PocketBoot).Assembly, root);
        PlayerHost.Wait(7f);
        return root;
    }

    static bool Shows(string text) => ScreenReader.Look().Any(s => s.Contains(text));

    static void Click(string text, float wait = 1f)
    {
        Assert.True(ScreenReader.Click(text), text);
        PlayerHost.Wait(wait);
    }

    // Slot writes and thumbnail reads run on the save worker and come back through the frame pump;
    // a row's button is labelled with its slot name once its thumbnail is shown.
    static void Until(string text)
    {
        for (int i = 0; i < 10000 && !Shows(text); i++) { Thread.Sleep(1); PlayerHost.Frame(); }
        Assert.True(Shows(text), text);
    }

    static void Next(float wait = 1f)
    {
        PlayerHost.Press(KeyCode.Return);
        PlayerHost.Wait(wait);
    }

    // New game, up to the intro's choice, then the second answer.
    static void PlayToHesitate()
    {
        Click("はじめから", 2f);
        Next(); Next(); Next(2f);
        Click("まだ迷ってる", 2f);
        Assert.True(Shows(Hesitated));
    }

    [Fact]
    public void ManualSaveLoadsBackAfterARestartWithTheChoiceReplayed()
    {
        var root = StartAtTitle();
        PlayToHesitate();
        PlayerHost.Press(KeyCode.Escape);
        PlayerHost.Wait(1f);
        Click("セーブ");
        // With no slot focused, a step up lands on the page's last slot; a thumbnail that
        // replaces the empty mark shows no blank white box.
        PlayerHost.Press(KeyCode.UpArrow);
        PlayerHost.Wait(0.5f);
        PlayerHost.Press(KeyCode.Return);
        Until("[セーブ 5]");
        Assert.DoesNotContain(GameObject.Find("SlotRow").transform.parent.GetComponentsInChildren<Image>(),
            i => i.sprite == null && i.color == Color.white);
        PlayerHost.Wait(1.5f);
        Click("ここに保存");
        Until("保存しました");
        var png = File.ReadAllBytes(Path.Combine(SaveStore.SaveDirectory, "save_1.png"));
        Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, png.Take(4));
        // A used slot asks before it is written over.
        Click("ここに保存");
        Assert.True(Shows("このスロットに上書き保存しますか？"));

        StartAtTitle(root);
        Click("つづきから");
        Until("[セーブ 1]");
        Click("セーブ 1", 3f);
        // The saved line sits in the branch that only the second answer reaches.
        Assert.True(Shows(Hesitated));
    }

    [Fact]
    public void QuitToTitleKeepsTheSceneInTheAutosave()
    {
        StartAtTitle();
        PlayToHesitate();
        PlayerHost.Press(KeyCode.Escape);
        PlayerHost.Wait(1f);
        Click("タイトルへ戻る");
        Assert.True(Shows("タイトルへ戻りますか？"));
        Click("タイトルへ戻る", 0.3f);
        Assert.True(Shows("ここまでをオートセーブしました"));
        PlayerHost.Wait(3f);
        // Going to the title must not write the title over the scene's autosave.
        Click("つづきから");
        Click("ロード", 3f);
        Assert.True(Shows(Hesitated));
    }

    [Fact]
    public void SlotBrokenWhileTheWindowIsOpenShowsItsMessageAndTheWindowStays()
    {
        var root = Path.Combine(Path.GetTempPath(), "pocket-slots-" + Guid.NewGuid().ToString("N"));
        PlayerHost.Start(typeof(PocketBoot).Assembly, root);
        SaveStore.WriteGameSlot(1, new GameSaveData
        {
            label = "map",
            progress = new GameProgressData { flowId = "pocket.main", stepId = "destinations", stepKind = "hub", visit = 1 },
        }, new Texture2D(8, 8).EncodeToPNG());
        StartAtTitle(root);
        Click("つづきから");
        Assert.True(Shows("map"));
        // The row was readable when drawn; the click reads the file again.
        File.WriteAllText(Path.Combine(SaveStore.SaveDirectory, "save_1.json"), "not json");
        Until("[セーブ 1]");
        Click("セーブ 1", 2f);
        Assert.True(Shows("読み込めないデータ"));
        Assert.True(Shows("空きスロット"));
        Assert.False(Shows("生徒指導室"));
    }

    [Fact]
    public void AutosaveAfterTheIntroLoadsToTheMap()
    {
        var root = StartAtTitle();
        Click("はじめから", 2f);
        for (int i = 0; i < 12 && !Shows("生徒指導室"); i++)
        {
            if (!ScreenReader.Click("もちろん")) PlayerHost.Press(KeyCode.Return);
            PlayerHost.Wait(1.5f);
        }
        Assert.True(Shows("生徒指導室"));

        StartAtTitle(root);
        Click("つづきから");
        Assert.True(Shows("オート"));
        Assert.True(Shows("呼び出し先"));
        Click("ロード", 3f);
        Assert.Contains("[生徒指導室]", ScreenReader.Look());
    }
}
