using System;
using System.IO;
using Pocket;
using QuareTor.Rendering;
using QuareTor.UI;
using UnityEngine;
using Xunit;

public class UiToolkitTests
{
    static string StartGame(string root = null)
    {
        root = root ?? Path.Combine(Path.GetTempPath(), "pocket-ui-" + Guid.NewGuid().ToString("N"));
        PlayerHost.Start(typeof(SaveStore).Assembly, root);
        return root;
    }

    [Fact]
    public void SettingsSurviveARestart()
    {
        var root = StartGame();
        GameSettings.SetMasterVolume(0.3f);
        GameSettings.SetReadingSizeIndex(2);
        GameSettings.SetReduceUiMotion(true);
        Assert.True(File.Exists(Path.Combine(FilePrefs.DataDirectory, FilePrefs.FileName)));

        FilePrefs.PathOverride = null;   // drops the cached values, so the restart reads the file
        StartGame(root);
        Assert.Equal(0.3f, GameSettings.MasterVolume);
        Assert.Equal(2, GameSettings.ReadingSizeIndex);
        Assert.True(GameSettings.ReduceUiMotion);
    }

    [Fact]
    public void FollowAndSpringLandExactlyOnTarget()
    {
        float a = 0f, b = 0f, v = 0f;
        for (int i = 0; i < 600 && (a != 1f || b != 500f); i++)
        {
            a = UxTuning.Follow(a, 1f, 1f / 60f, 0.2f);
            b = UxTuning.Spring(b, 500f, ref v, 1f / 60f, 0.3f);
        }
        Assert.Equal(1f, a);
        Assert.Equal(500f, b);
        Assert.Equal(0f, v);
    }

    [Fact]
    public void PressedReturnIsConfirmForOneFrame()
    {
        StartGame();
        PlayerHost.Press(KeyCode.Return);
        PlayerHost.Frame();
        Assert.True(UiInput.Confirm);
        PlayerHost.Frame();
        Assert.False(UiInput.Confirm);
    }
}
