using System;
using System.IO;
using Pocket;
using QuareTor.UI;
using UnityEngine;
using Xunit;

public class UiToolkitTests
{
    static void StartGame()
    {
        PlayerHost.Start(typeof(SaveStore).Assembly, Path.Combine(Path.GetTempPath(), "pocket-ui-" + Guid.NewGuid().ToString("N")));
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
