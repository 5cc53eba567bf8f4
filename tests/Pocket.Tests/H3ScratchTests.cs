using System;
using System.IO;
using Pocket;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using Xunit.Abstractions;
public class H3ScratchTests
{
    readonly ITestOutputHelper _out;
    public H3ScratchTests(ITestOutputHelper o) { _out = o; }
    [Fact]
    public void Scratch()
    {
        PlayerHost.Start(typeof(Scenario).Assembly, Path.Combine(Path.GetTempPath(), "h3s-" + Guid.NewGuid().ToString("N")));
        PlayerHost.Wait(6);
        Flow.PlayDestination(null, "jitaku");
        PlayerHost.Wait(4);
        for (int i = 0; i < 5; i++) { _out.WriteLine(string.Join(" | ", ScreenReader.Look())); PlayerHost.Press(KeyCode.Return); PlayerHost.Wait(1.5f); }
        _out.WriteLine(string.Join(" | ", ScreenReader.Look()));
        ScreenReader.Click("タイトルへ戻る"); PlayerHost.Wait(5);
        _out.WriteLine(string.Join(" | ", ScreenReader.Look()));
    }
}
