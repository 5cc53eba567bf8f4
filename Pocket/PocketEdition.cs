/*
 * Builds the trial scenario by cutting each destination's script at a registered branching line
 * and replacing the rest with a fixed closing message. It also checks saves by product, edition
 * and scene.
 */
namespace Pocket {
using System;
using System.Collections.Generic;
using System.Linq;
using QuareTor.Dialogue;
using QuareTor.UI;
using UnityEngine;

/// <summary>
/// 体験版／製品版の区別と、体験版の脚本の切り詰め・セーブの検査。
/// </summary>
public static class PocketEdition {
	/// <summary>
	/// Because this is constant true, the one-argument ValidateSave always checks a save as a trial
	/// save.
	/// </summary>
	public const bool IsTrial = true;
	// セーブへ書く edition 値
	public const string Trial = "trial";
	public const string Product = "product";
	public const string TrialDirectory = "trial";
	public const string EndText = "体験版を遊んでいただき、誠にありがとうございました。\n続きはぜひ製品版にてお楽しみいただけますと幸いです。";
	public const string EndLine = "pocket-trial-end";

	// 行き先ごとの体験版の終了地点（分岐を持つ行の id）。
	public static readonly IReadOnlyDictionary<string, string> CutLines = new Dictionary<string, string> {
		{ "shidou", "a8f3c2d1e9b04a6f8c7d5e4b3a29180" },
		{ "lovehotel", "868dd39debc74343b22b12bc34412238" },
		{ "taiiku", "a2b3c4d5e6f748990011223344556677" },
		{ "jitaku", "57b395020c444cfe86e5d1a7c6d214d1" },
	};

	public static string Current { get { return Trial; } }
	/// <summary>タイトルの版ラベル。</summary>
	public static string TitleLabel { get { return "体験版"; } }

	/// <summary>体験版用に脚本を終了地点で切り詰める。導入はそのまま返す。</summary>
	public static ScenarioData MakeTrial(ScenarioData source) {
		if (source == null) throw new ArgumentException("脚本がありません。");
		var copy = source.Copy();
		// The intro is returned as an untrimmed copy.
		if (source.id == "intro") return copy;
		string cut;
		if (!CutLines.TryGetValue(source.id, out cut)) throw new InvalidOperationException("体験版終了地点が未登録です: " + source.id);
		// Exactly one line must carry the cut id; zero matches or duplicates both throw.
		if (copy.sections.SelectMany(s => s.lines).Count(l => l.id == cut) != 1)
			throw new InvalidOperationException("体験版終了行が欠落または重複しています: " + source.id);
		var sec = copy.sections.Single(s => s.lines.Any(l => l.id == cut));
		int i = sec.lines.FindIndex(l => l.id == cut);
		// The cut line must offer at least two choices.
		if (sec.lines[i].choices == null || sec.lines[i].choices.Count < 2)
			throw new InvalidOperationException("体験版終了地点が分岐ではありません: " + source.id);
		// Removes the cut line and every line after it in that section, then appends the closing
		// line.
		sec.lines.RemoveRange(i, sec.lines.Count - i);
		sec.lines.Add(new ScenarioLine {
			id = EndLine,
			who = "nar",
			text = EndText,
			blankCg = true,
			loopStop = true,
			loopCh = 1
		});
		// Clearing next makes the section end here.
		sec.next = null;
		sec.fadeOnChoice = false;
		copy.noEndPrompt = false;
		// 最初の節から到達できる節だけを残す。
		var reachable = new HashSet<string>();
		Action<string> visit = null;
		// Depth-first walk over next links and choice targets from the first section; a target
		// that does not exist throws.
		visit = id => {
			if (string.IsNullOrEmpty(id) || !reachable.Add(id)) return;
			var s = copy.sections.Find(x => x.id == id)
				?? throw new InvalidOperationException("遷移先がありません: " + id);
			visit(s.next);
			foreach (var l in s.lines)
				foreach (var c in l.choices ?? new List<ScenarioChoice>()) visit(c.to);
		};
		visit(copy.sections[0].id);
		copy.sections.RemoveAll(s => !reachable.Contains(s.id));
		// The trimmed section must still be reachable, and no line anywhere may keep a choice.
		if (!copy.sections.Contains(sec) ||
			copy.sections.SelectMany(s => s.lines).Any(l => l.choices?.Count > 0))
			throw new InvalidOperationException("体験版終了までに想定外の分岐があります: " + source.id);
		var issues = ScenarioValidator.Validate(copy);
		if (issues.Count > 0) throw new InvalidOperationException(string.Join("\n", issues));
		return copy;
	}

	/// <summary>この版でセーブを検査する。</summary>
	public static string ValidateSave(GameSaveData save) { return ValidateSave(save, IsTrial); }

	public const string ProductSaveError = "製品版のセーブデータは体験版では読み込めません。";

	/// <summary>セーブの作品・版・場面を検査し、読み込めないときはプレイヤー向けの文言を返す。</summary>
	public static string ValidateSave(GameSaveData save, bool trial) {
		if (save == null) return "セーブデータを読み込めませんでした。";
		// An empty productId passes this check.
		if (!string.IsNullOrEmpty(save.productId) && save.productId != "pocket") return "別の作品のセーブです。";
		if (trial && save.edition != Trial) return ProductSaveError;
		if (!trial && save.edition == Trial) return "「体験版から引き継ぐ」から引き継いでください。";
		if (!string.IsNullOrEmpty(save.edition) && save.edition != Trial && save.edition != Product) return "このセーブの版に対応していません。";
		if (!trial) return null;
		// Trial saves need a productId of exactly "pocket" and non-null progress.
		if (save.productId != "pocket" || save.progress == null) return "体験版セーブの形式が不正です。";
		string flowError = Flow.Definition().Validate(save);
		if (flowError != null) return flowError;
		if (save.dialogue == null) return null;
		var data = Scenario.LoadData(save.dialogue.sceneId);
		if (data == null) return "このセーブの場面が見つかりません。";
		// Unless the scene is the intro or already ends with the closing line, it is trimmed
		// first, so the dialogue is checked against the same script the trial plays.
		if (data.id != "intro" && !data.sections.SelectMany(s => s.lines).Any(l => l.id == EndLine)) data = MakeTrial(data);
		return SaveCompatibility.ValidateDialogue(Scenario.Build(data), save.dialogue);
	}
}
}
