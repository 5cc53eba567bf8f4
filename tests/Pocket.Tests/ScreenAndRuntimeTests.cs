/*
 * Drives the game from boot through PlayerHost and reads the screen back as text. The title
 * appears after the boot logo. The global runtime plays and stops BGM and delivers queued save
 * writes on frames. A volume changed in the settings overlay is written to the prefs file and
 * survives a restart on the same root. Escape closes an open overlay.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Pocket;
using QuareTor.Rendering;
using QuareTor.UI;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

public class ScreenAndRuntimeTests
{
    static string StartGame(string root = null)
    {
        // A caller can pass an existing root to restart on the same data, as the settings test
        // does.
        root = root ?? Path.Combine(Path.GetTempPath(), "pocket-screen-" + Guid.NewGuid().ToString("N"));
        PlayerHost.Start(typeof(PocketBoot).Assembly, root);
        return root;
    }

    // Boot logo, then the title once its entrance has finished and input is open.
    static string StartAtTitle(string root = null)
    {
        root = StartGame(root);
        // Seven seconds covers the boot logo plus the title's entrance.
        PlayerHost.Wait(7f);
        return root;
    }

    /// <summary>
    /// This is a substring match against every text line ScreenReader reports.
    /// </summary>
    static bool Shows(string text) => ScreenReader.Look().Any(s => s.Contains(text));

    [Fact]
    public void GameStartsWithTheBootLogoThenTheTitle()
    {
        StartGame();
        PlayerHost.Wait(1f);
        Assert.True(Shows(PocketProject.Definition.BootCredit));
        PlayerHost.Wait(6f);
        var screen = ScreenReader.Look();
        // A bracketed label is how ScreenReader lists an enabled button. The delete test shows
        // つづきから without brackets once no save exists.
        Assert.Contains("[はじめから]", screen);
        Assert.Contains(screen, s => s.Contains("つづきから"));
        Assert.Contains("[設定]", screen);
        Assert.Contains(PocketEdition.TitleLabel, screen);
        // The trial edition keeps its import-from-trial entry closed.
        Assert.DoesNotContain(screen, s => s.Contains("体験版から引き継ぐ"));
        Assert.False(Shows(PocketProject.Definition.BootCredit));
    }

    [Fact]
    public void GlobalRuntimeDrivesBgmAndTheSaveQueue()
    {
        StartAtTitle();
        // Single also asserts that exactly one source is playing at the title.
        var bgm = GlobalRuntime.Instance.GetComponents<AudioSource>().Single(s => s.isPlaying);
        // The playing volume is the profile's BGM volume scaled by the setting, compared to three
        // decimals.
        Assert.Equal(GameSettings.BgmScaled(UiSfx.Profile.BgmVolume), bgm.volume, 3);
        // A stop while the previous track is still fading out leaves no track playing.
        Bgm.Play("intro");
        PlayerHost.Wait(0.2f);
        // The stop arrives 0.2 s after the new track started, while the title track is still
        // fading.
        Bgm.Stop();
        PlayerHost.Wait(3f);
        Assert.DoesNotContain(GlobalRuntime.Instance.GetComponents<AudioSource>(), s => s.isPlaying);

        bool delivered = false;
        // No thumbnail is passed, and the callback only records that the write was delivered.
        SaveStore.WriteGameSlotWithResultAsync(3, new GameSaveData
        {
            label = "queued",
            progress = new GameProgressData { flowId = "pocket.main", stepId = "destinations", stepKind = "hub", visit = 1 },
        }, null, _ => delivered = true);
        // The write is still pending right after the call, before any frame has run.
        Assert.True(SaveStore.HasPendingWrites);
        // Here PlayerHost.Frame drives the queue instead of calling SaveStore.PumpWrites directly.
        for (int i = 0; i < 10000 && !delivered; i++) { Thread.Sleep(1); PlayerHost.Frame(); }
        Assert.True(delivered);
        Assert.False(SaveStore.HasPendingWrites);
    }

    [Fact]
    public void SettingsOverlayChangesAVolumeAndKeepsIt()
    {
        var root = StartAtTitle();
        Assert.True(ScreenReader.Click("設定"));
        PlayerHost.Wait(1f);
        Assert.True(Shows("BGMの音量"));
        float before = GameSettings.BgmVolume;
        Assert.True(ScreenReader.Click("BGMの音量－"));
        // One click lowers the volume by 0.1, so 0.8 becomes 0.7 and the label shows "70%".
        Assert.Equal(before - 0.1f, GameSettings.BgmVolume, 3);
        Assert.True(Shows(Mathf.RoundToInt(GameSettings.BgmVolume * 100f) + "%"));
        // The change is already in the prefs file, not just held in memory.
        Assert.Contains("bgmVolume", File.ReadAllText(Path.Combine(FilePrefs.DataDirectory, FilePrefs.FileName)));

        FilePrefs.PathOverride = null;   // drops the cached values, so the restart reads the file
        StartGame(root);
        Assert.Equal(before - 0.1f, GameSettings.BgmVolume, 3);
    }

    [Fact]
    public void EscapeClosesAnOpenOverlay()
    {
        StartAtTitle();
        Assert.True(ScreenReader.Click("設定"));
        PlayerHost.Wait(1f);
        Assert.True(Shows("BGMの音量"));
        // Escape closes the overlay and leaves the title buttons listed.
        PlayerHost.Press(KeyCode.Escape);
        PlayerHost.Wait(1f);
        Assert.False(Shows("BGMの音量"));
        Assert.Contains("[はじめから]", ScreenReader.Look());
    }
}
