/*
 * Covers what the trial build refuses or reports. A slot stamped with the product edition is shown
 * with an error and not loaded, both from the load screen and through SaveLoad.LoadSlot. A flow
 * step whose script is missing shows a failure screen that leads back to the title. The content
 * and flow checks report an unreachable section, a mistyped key, a missing asset and broken steps.
 */
using System;
using System.IO;
using System.Linq;
using Pocket;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

public class TrialAndFlowTests
{
    static void StartGame() =>
        PlayerHost.Start(typeof(PocketBoot).Assembly, Path.Combine(Path.GetTempPath(), "pocket-trial-" + Guid.NewGuid().ToString("N")));

    /// <summary>
    /// Title finds the current TitleScreen and passes its object as the owner for loads and flow
    /// starts.
    /// </summary>
    static GameObject Title => UnityEngine.Object.FindAnyObjectByType<TitleScreen>().gameObject;

    [Fact]
    public void ProductEditionSaveIsRefusedAtLoad()
    {
        StartGame();
        var save = new GameSaveData
        {
            label = "map",
            progress = new GameProgressData { flowId = "pocket.main", stepId = "destinations", stepKind = "hub", visit = 1 },
        };
        SaveStore.WriteGameSlot(1, save);
        // Two identical slots are written, and only slot 1 is changed below.
        SaveStore.WriteGameSlot(2, save);
        PlayerHost.Wait(7f);
        Assert.True(ScreenReader.Click("つづきから"));
        PlayerHost.Wait(1f);

        // Slot 1 is rewritten as the product build stamps its saves, then the player loads it.
        var file = Path.Combine(SaveStore.SaveDirectory, "save_1.json");
        // Only the edition value in the JSON changes, from "trial" to "product".
        File.WriteAllText(file, File.ReadAllText(file).Replace("\"edition\":\"trial\"", "\"edition\":\"product\""));
        Assert.True(ScreenReader.Click("ロード"));
        PlayerHost.Wait(1f);
        var screen = ScreenReader.Look();
        // The error sits right after the slot's heading, with its load entry in parentheses
        // instead of brackets.
        int row = screen.IndexOf(PocketEdition.ProductSaveError);
        Assert.Equal("セーブ 1", screen[row - 1]);
        Assert.Equal("(ロード)", screen[row + 1]);
        // No flow was started by the refused load.
        Assert.Null(GameFlowRuntime.Current);

        // A direct load returns the same error string that the list shows.
        Assert.Equal(PocketEdition.ProductSaveError, SaveLoad.LoadSlot(1, Title));
    }

    [Fact]
    public void StepWithMissingScriptShowsFailureScreenThatReturnsToTitle()
    {
        StartGame();
        PlayerHost.Wait(7f);
        // The one step loads a scene id that has no script, and its exit leads back to itself.
        var flow = new GameFlowDefinition("pocket.main", "scene/missing",
            GameFlowStep.Dialogue("scene/missing", "無い場面", "missing", () => Scenario.Load("missing"),
                new GameFlowExit("done", "scene/missing")));
        Assert.True(GameFlowRuntime.Start(flow, Title));
        PlayerHost.Wait(3f);
        Assert.Contains("[画面を開けませんでした。もう一度試す]", ScreenReader.Look());

        Assert.True(ScreenReader.Click("タイトルへ戻る"));
        PlayerHost.Wait(3f);
        Assert.Contains("[はじめから]", ScreenReader.Look());
        // After returning, the running flow's current step is "title".
        Assert.Equal("title", GameFlowRuntime.Current.Session.Step.Id);
    }

    [Fact]
    public void ChecksReportABrokenScriptStepAndAsset()
    {
        StartGame();
        var content = PocketContent.Current;
        var broken = Scenario.LoadData("intro");
        // The added section is not reachable from any other section.
        broken.sections.Add(new ScenarioSection { id = "orphan", lines = new() { new ScenarioLine { id = "o1", who = "nar", text = "…" } } });
        // Every "who" key in the raw text is renamed, so the key check should suggest who.
        string text = Resources.Load<TextAsset>("Scenario/intro").text.Replace("\"who\"", "\"whoo\"");

        var issues = content.ValidateScripts(id => id == "intro" ? broken : Scenario.LoadData(id),
            id => id == "intro" ? text : Resources.Load<TextAsset>("Scenario/" + id).text);
        Assert.Contains(issues, m => m.StartsWith("intro: [orphan] どこからも辿り着けない"));
        Assert.Contains(issues, m => m.StartsWith("intro: ") && m.Contains("知らないキー \"whoo\"(who の間違い?)"));
        // Every issue belongs to intro, so the other scenes still check clean.
        Assert.All(issues, m => Assert.StartsWith("intro: ", m));

        // The first map art path is treated as missing, and every other path resolves normally.
        string map = content.HubArtPaths().First(p => p.StartsWith("Art/Map/"));
        Assert.Equal(new[] { "登録簿 先読み=" + map + " が無い" },
            content.ValidateAssets(Scenario.LoadData, p => p != map && Resources.Load<UnityEngine.Object>(p) != null));

        // Step a exits to itself. Step b has no exits, cannot be reached from a, and points at a
        // script id that does not exist.
        var flow = new GameFlowDefinition("t", "a",
            GameFlowStep.Dialogue("a", "A", "intro", () => Scenario.Load("intro"), new GameFlowExit("done", "a")),
            GameFlowStep.Dialogue("b", "B", "gone", () => Scenario.Load("gone")));
        // Inspect reports four issues for b in this order, each rendered by ToString.
        Assert.Equal(new[] { "注意 [b] 開始点から到達できません。",
            "注意 [b] 終了結果の行き先がありません。終端なら種類をterminalにしてください。", "エラー [b] 結果の行き先が未登録です: done", "エラー [b] 脚本IDまたは開始セクションが不正です。" },
            flow.Inspect().Select(i => i.ToString()));
    }
}
