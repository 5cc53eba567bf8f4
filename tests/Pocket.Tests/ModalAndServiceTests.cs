/*
 * Runs UI and service helpers against a freshly started game and checks their timing and side
 * effects: modal fade in and out, a key-release gate, keyboard focus on buttons, disposal of
 * nested coroutines, a fade through black, and eviction under the image cache budget. Most tests
 * start the game first and then drive time with PlayerHost.Wait or Frame. Because the game's state
 * is static, each test leaves nothing behind that a later one could read.
 */
using System;
using System.Collections;
using System.IO;
using Pocket;
using QuareTor.UI;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

public class ModalAndServiceTests
{
    /// <summary>
    /// Each start gets its own temporary data folder, named with a new GUID, so no test sees files
    /// written by another.
    /// </summary>
    static void StartGame() =>
        PlayerHost.Start(typeof(SaveStore).Assembly, Path.Combine(Path.GetTempPath(), "pocket-modal-" + Guid.NewGuid().ToString("N")));

    static Transform NewRoot() => new GameObject("TestRoot", typeof(RectTransform)).transform;

    [Fact]
    public void ModalCloseCallsBackOnceAfterItsAnimation()
    {
        StartGame();
        Transform root = NewRoot();
        ModalFx.Opened("test.modal");
        Transform wrap = ModalFx.Wrap(root, "test.modal");
        Assert.Equal("Modal_test.modal", wrap.name);
        // Half a second is enough for the opening fade to bring the wrapper's CanvasGroup to full
        // alpha.
        PlayerHost.Wait(0.5f);
        Assert.Equal(1f, wrap.GetComponent<CanvasGroup>().alpha);

        int closed = 0;
        ModalFx.Close(root, "test.modal", () => closed++);
        PlayerHost.Wait(1f);
        Assert.Equal(1, closed);
        Assert.Equal(0f, wrap.GetComponent<CanvasGroup>().alpha);
        // The extra wait checks that the close callback is not called a second time once the
        // animation has ended.
        PlayerHost.Wait(0.5f);
        Assert.Equal(1, closed);
    }

    [Fact]
    public void ActivationGateWaitsForTheHeldKeyToBeReleased()
    {
        StartGame();
        PlayerHost.Hold(KeyCode.Return);
        PlayerHost.Frame();
        var gate = new UiActivationGate();
        // Armed while Return is already held, the gate stays shut long after its 0.1-second delay
        // has passed. It opens only after the key is released.
        gate.Arm(Time.unscaledTime, 0.1f, UiInput.ActivationHeld);
        PlayerHost.Wait(0.5f);
        Assert.False(gate.Ready(Time.unscaledTime, UiInput.ActivationHeld));
        PlayerHost.Release(KeyCode.Return);
        PlayerHost.Frame();
        Assert.True(gate.Ready(Time.unscaledTime, UiInput.ActivationHeld));
    }

    [Fact]
    public void NavigationMovesFocusAndActivatesWithReturn()
    {
        StartGame();
        Transform root = NewRoot();
        string pressed = null;
        Button a = Ui.Button(root, null, "A", 0, 0, 100, 40, () => pressed = "A");
        Button b = Ui.Button(root, null, "B", 0, 50, 100, 40, () => pressed = "B");
        var nav = new UiNavigation();
        nav.Bind(root);
        // Two steps down, then Return: the focus marker must end on B alone, and Return must run
        // B's callback.
        foreach (var key in new[] { KeyCode.DownArrow, KeyCode.DownArrow, KeyCode.Return })
        {
            PlayerHost.Press(key);
            PlayerHost.Frame();
            nav.Handle();
        }
        Assert.False(a.transform.Find("Focus").GetComponent<Image>().enabled);
        Assert.True(b.transform.Find("Focus").GetComponent<Image>().enabled);
        Assert.Equal("B", pressed);
    }

    [Fact]
    public void DisposingAnOwnedRoutineRunsTheNestedFinally()
    {
        bool cleaned = false;
        IEnumerator Inner()
        {
            try { yield return null; yield return null; }
            finally { cleaned = true; }
        }
        IEnumerator Outer() { yield return Inner(); }

        // The first MoveNext enters Inner and stops at its first yield, so Current is null.
        // Dispose must then reach Inner's finally. After that MoveNext returns false, and a second
        // Dispose must not throw.
        var routine = new OwnedRoutine(Outer());
        Assert.True(routine.MoveNext());
        Assert.Null(routine.Current);
        routine.Dispose();
        Assert.True(cleaned);
        Assert.False(routine.MoveNext());
        routine.Dispose();
    }

    [Fact]
    public void FadeThroughBlackCallsMidpointAtBlackAndEndAfterTheFadeIn()
    {
        StartGame();
        float alphaAtMid = -1f;
        bool done = false;
        // The midpoint callback reads the black overlay's alpha at the moment it runs. It has not
        // run after one frame, it has run at full black by 0.4 seconds, and the end callback comes
        // only after the fade-in, when the overlay is gone.
        ScreenFx.FadeThroughBlack(() => alphaAtMid = GameObject.Find("ScreenFxBlack").GetComponent<Image>().color.a,
            0.25f, 0.25f, null, () => done = true, null);
        PlayerHost.Frame();
        Assert.Equal(-1f, alphaAtMid);
        PlayerHost.Wait(0.4f);
        Assert.Equal(1f, alphaAtMid);
        Assert.False(done);
        PlayerHost.Wait(0.3f);
        Assert.True(done);
        Assert.Null(GameObject.Find("ScreenFxBlack"));
    }

    [Fact]
    public void BudgetEvictsTheUnprotectedEntryAndKeepsTheProtectedOne()
    {
        // 150L << 20 is 150 MiB. Two entries of that size are enough for the second registration
        // to evict the unprotected one, while the protected key is spared.
        long bytes = 150L << 20;
        bool keptEvicted = false, looseEvicted = false;
        ImageCacheBudget.SweepStarted();
        using (ImageCacheBudget.Protect("test|kept"))
        {
            ImageCacheBudget.Register("test|kept", bytes, () => keptEvicted = true, null);
            ImageCacheBudget.Register("test|loose", bytes, () => looseEvicted = true, null);
        }
        Assert.True(looseEvicted);
        Assert.False(keptEvicted);
        Assert.True(ImageCacheBudget.PendingReleaseBytes >= bytes);
        // The budget is static, so the kept entry is forgotten here and does not carry over into
        // later tests.
        ImageCacheBudget.Forget("test|kept");
    }
}
