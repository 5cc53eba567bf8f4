/*
 * Builds the game's flow graph and starts the runtime at chosen steps of it. Title's "start" exit
 * leads to the intro scene. The intro ends at the destinations hub. The hub has one exit per
 * catalog scene, and every catalog scene returns to title when done. Each entry helper rebuilds
 * the definition and starts the runtime at one step id.
 */
using System.Collections.Generic;
using QuareTor.UI;
using UnityEngine;

namespace Pocket
{
    /// <summary>
    /// 遊ぶ順に場面をつなぐだけ。
    /// </summary>
    public static class Flow
    {
        internal const string Title = "title";
        internal const string Map = "destinations";

        public static GameFlowDefinition Definition()
        {
            // Each exit is named by the scene id, so completing the hub with that id routes to the
            // scene's step.
            var exits = new List<GameFlowExit>();
            foreach (var scene in SceneCatalog.All)
                exits.Add(new GameFlowExit(scene.id, SceneStep(scene.id)));

            var steps = new List<GameFlowStep>
            {
                new GameFlowStep(Title, "menu", "タイトル",
                    () => new GameObject("Title").AddComponent<TitleScreen>(),
                    new[] { new GameFlowExit("start", SceneStep(SceneCatalog.IntroId)) }, checkpoint: false),
                new GameFlowStep(Map, "hub", "呼び出し先",
                    () => new GameObject("Map").AddComponent<MapScreen>(),
                    exits.ToArray(), checkpoint: true),
                GameFlowStep.Dialogue(SceneStep(SceneCatalog.IntroId), SceneCatalog.Intro.label,
                    SceneCatalog.IntroId, SceneCatalog.Intro.make,
                    new[] { new GameFlowExit("done", Map) }),
            };

            foreach (var scene in SceneCatalog.All)
                steps.Add(GameFlowStep.Dialogue(SceneStep(scene.id), scene.label, scene.id,
                    scene.make, new[] { new GameFlowExit("done", Title) }));

            // Title is the definition's start step.
            return new GameFlowDefinition("pocket.main", Title, steps.ToArray());
        }

        internal static string SceneStep(string sceneId)
        {
            // Step ids for scenes share a prefix, for example "abc" becomes "scene/abc", so the
            // exit targets and step ids built from the same id match.
            return "scene/" + sceneId;
        }

        public static bool ToTitle(GameObject from, bool near = false)
        {
            return GameFlowRuntime.Start(Definition(), from, Title, near: near);
        }

        public static bool ToDestinations(GameObject from, bool near = false)
        {
            return GameFlowRuntime.Start(Definition(), from, Map, near: near);
        }

        public static bool StartNewGame(GameObject from)
        {
            return GameFlowRuntime.Start(Definition(), from, SceneStep(SceneCatalog.IntroId));
        }

        public static bool PlayDestination(GameObject from, string id)
        {
            // The map is looked up only on a non-null object.
            var map = from == null ? null : from.GetComponent<MapScreen>();
            // Without a map running inside a flow step, a fresh flow starts directly at the scene.
            if (map?.StepContext == null)
                return GameFlowRuntime.Start(Definition(), from, SceneStep(id));

            // Inside the flow, the hub step completes with the id, which the hub's exits resolve
            // to that scene.
            return map.StepContext.Complete(GameStepResult.Done(id));
        }
    }
}
