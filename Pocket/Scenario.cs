/*
 * Loads scenario JSON from Resources and converts it into an AdvScene. Sections become AdvSections
 * and lines become DialogueLines, while named backgrounds and CGs become loaders and warm-up calls
 * through Art. Load reads the data, trims it for the trial edition, then builds it; Build can also
 * be called directly with data already in hand.
 */
using System;
using QuareTor.Data;
using UnityEngine;

namespace Pocket
{
    /// <summary>脚本の読み込みと、上演できる場面（AdvScene）への変換。</summary>
    public static class Scenario
    {
        /// <summary>Resources 内の脚本の置き場。</summary>
        const string Root = "Scenario/";

        /// <summary>行の who に書ける話者。順に自分・相手・地の文。</summary>
        public static readonly string[] SpeakerKeys = { "me", "opp", "nar" };

        /// <summary>脚本を読む。無いか読めないときは null。</summary>
        public static ScenarioData LoadData(string id)
        {
            var text = string.IsNullOrEmpty(id) ? null : Resources.Load<TextAsset>(Root + id);
            if (text == null) return null;
            try
            {
                // A parse exception is logged and yields null, the same as a missing asset.
                return JsonUtility.FromJson<ScenarioData>(text.text);
            }
            catch (Exception e)
            {
                Debug.LogError("[Scenario] 脚本が読めない: " + id + ": " + e.Message);
                return null;
            }
        }

        /// <summary>
        /// 上演する場面を作る。体験版では行き先を終了地点で切り詰める（導入はそのまま）。
        /// 脚本が無ければ null。
        /// </summary>
        public static AdvScene Load(string id)
        {
            var data = LoadData(id);
            if (data == null) return null;
            return Build(PocketEdition.IsTrial ? PocketEdition.MakeTrial(data) : data);
        }

        public static AdvScene Build(ScenarioData data)
        {
            // ConvertAll keeps the section order, so the first scenario section stays the first
            // AdvSection.
            var sections = data.sections.ConvertAll(Section);
            var scene = Adv.Scene(data.id, data.title, AdvProduct.ResolveCast(data.player),
                AdvProduct.ResolveCast(data.opp), sections.ToArray());
            scene.backgroundId = data.bg;
            if (!string.IsNullOrEmpty(data.bg))
            {
                // The lambdas capture the name and call Art only when invoked, so building a scene
                // does not load its art.
                scene.backgroundLoader = () => Art.Bg(data.bg);
                scene.backgroundWarmup = () => Art.WarmBgAsync(data.bg);
            }
            scene.bgm = data.bgm;
            scene.bottomWindow = data.bottomWindow;
            scene.noEndPrompt = data.noEndPrompt;
            scene.scriptRevision = data.revision;
            // The layout hash comes from the data actually built, so after trial trimming it
            // reflects the trimmed data.
            scene.layoutHash = ScenarioIdentity.LayoutHash(data);
            return scene;
        }

        /// <summary>
        /// Copies the section fields and converts its lines; the section's filter moves onto the
        /// first line unless that line has its own, and is lost when the section has no lines.
        /// </summary>
        static AdvSection Section(ScenarioSection s)
        {
            var section = new AdvSection
            {
                id = s.id, next = s.next, wait = s.wait, fadeOnChoice = s.fadeOnChoice,
                standeeId = s.standee, bgm = s.bgm, lines = s.lines.ConvertAll(Line),
            };
            // AdvSection has no filter of its own: the first line carries it.
            if (!string.IsNullOrEmpty(s.filter) && section.lines.Count > 0 &&
                string.IsNullOrEmpty(section.lines[0].filter))
                section.lines[0].filter = s.filter;
            return section;
        }

        static DialogueLine Line(ScenarioLine l)
        {
            // Any who other than "me" or "opp", including null, becomes Narrator.
            var line = new DialogueLine
            {
                id = l.id, text = l.text,
                speaker = l.who == "me" ? DialogueSpeaker.Player
                    : l.who == "opp" ? DialogueSpeaker.Opponent : DialogueSpeaker.Narrator,
                choices = l.choices?.ConvertAll(c => new DialogueChoice(c.label, c.to) { id = c.id }),
                lineStandeeId = l.standee,
                blankCg = l.blankCg, clearCg = l.clearCg,
                filter = l.filter, clearFilter = l.clearFilter,
                seId = l.se, voiceId = l.voice,
                loopId = l.loop, loopChannel = l.loopCh, loopStop = l.loopStop,
                enter = l.enter, enterFrom = l.enterFrom, enterWho = l.enterWho,
                enterDelay = l.enterDelay, enterSec = l.enterSec,
            };
            // Unlike the scene background in Build, a line also keeps the Resources path of its
            // background and CG.
            if (!string.IsNullOrEmpty(l.bg))
            {
                line.backgroundLoader = () => Art.Bg(l.bg);
                line.backgroundWarmup = () => Art.WarmBgAsync(l.bg);
                line.backgroundResourcePath = Art.BgRoot + l.bg;
            }
            if (!string.IsNullOrEmpty(l.cg))
            {
                line.cgLoader = Art.CgAt(l.cg);
                line.cgWarmup = () => Art.WarmCgAsync(l.cg);
                line.cgResourcePath = Art.CgRoot + l.cg;
            }
            return line;
        }
    }
}
