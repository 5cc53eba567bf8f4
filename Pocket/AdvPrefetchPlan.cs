/*
 * Builds a bounded list of dialogue lines the reader is about to reach, then turns those lines and
 * the current stage into a set of art paths to keep in memory. FillLines walks forward from a
 * start position through sections linked by next, stops at the first line that has choices, and
 * then appends the opening lines of each choice branch. FillPaths gathers standee, background and
 * CG paths from the scene, the context and each planned line. The Fill variants clear and reuse
 * collections the caller owns, while Lines and Paths allocate fresh ones.
 */
using System;
using System.Collections.Generic;
using QuareTor.Data;
using QuareTor.UI;

namespace Pocket
{
    /// <summary>読んでいる先にあるものをメモリへ置く計画</summary>
    internal static class AdvPrefetchPlan
    {
        /// <summary>
        /// Cap on lines gathered along the straight reading path. Branch lines added afterwards can
        /// push the plan past it, up to MaxPlannedLines.
        /// </summary>
        internal const int LookAheadLines = 12;
        /// <summary>
        /// Cap on the whole plan, branch lines included, which Add enforces. Example: 12 straight
        /// lines leave room for 12 branch lines, which is six choices at two lines each.
        /// </summary>
        internal const int MaxPlannedLines = 24;

        /// <summary>
        /// Wrapper over FillLines that uses new collections on each call.
        /// </summary>
        internal static List<DialogueLine> Lines(AdvScene scene, AdvSection section, int start)
        {
            var plan = new List<DialogueLine>();
            FillLines(scene, section, start, plan, new HashSet<DialogueLine>(),
                new HashSet<AdvSection>());
            return plan;
        }

        /// <summary>
        /// seen keeps a line from entering the plan twice, and sections ends the walk if next links
        /// loop back. All three are cleared first so nothing from an earlier plan leaks in.
        /// </summary>
        internal static void FillLines(AdvScene scene, AdvSection section, int start,
            List<DialogueLine> plan, HashSet<DialogueLine> seen, HashSet<AdvSection> sections)
        {
            plan.Clear();
            seen.Clear();
            sections.Clear();
            // sections.Add returns false for a section already visited, so a cycle of next links
            // ends the loop instead of repeating.
            while (section != null && sections.Add(section) && plan.Count < LookAheadLines)
            {
                bool hasChoices = false;
                if (section.lines != null)
                {
                    // start applies only to the first section and is reset to 0 below. A negative
                    // start is clamped to 0, and a start past the end takes no lines from that
                    // section.
                    for (int k = Math.Max(0, start); k < section.lines.Count &&
                        plan.Count < LookAheadLines; k++)
                    {
                        var line = section.lines[k];
                        // The choice line itself is added before the break so that the branch pass
                        // below can find its choices.
                        Add(line);
                        if (line?.choices != null && line.choices.Count > 0)
                        {
                            hasChoices = true;
                            break;
                        }
                    }
                }
                // What follows a choice depends on the pick, so the straight walk stops here
                // instead of following next.
                if (hasChoices) break;
                // A null scene or an unknown next id gives null, which ends the loop.
                section = scene?.Section(section.next);
                start = 0;
            }
            // 分岐の先は、各選択肢の最初の 2 行まで積む
            int limit = plan.Count;
            // limit is fixed before branch lines are appended, so only lines from the straight
            // walk are scanned for choices, and branch lines are never expanded further.
            for (int k = 0; k < limit; k++)
            {
                List<DialogueChoice> choices = plan[k].choices;
                if (choices == null) continue;
                foreach (var choice in choices)
                {
                    if (choice == null) continue;
                    // A choice that jumps uses the target section's lines. Otherwise it uses its
                    // own inline lines.
                    List<DialogueLine> lines =
                        scene?.Section(choice.jumpTo)?.lines ?? choice.lines;
                    if (lines == null) continue;
                    // Example: a line with three choices adds up to six lines. It adds fewer if
                    // the cap is reached or if lines are already in seen.
                    for (int j = 0; j < Math.Min(2, lines.Count); j++) Add(lines[j]);
                }
            }

            // Skips null lines, stops at MaxPlannedLines, and ignores lines already in seen.
            void Add(DialogueLine line)
            {
                if (line != null && plan.Count < MaxPlannedLines && seen.Add(line))
                    plan.Add(line);
            }
        }

        /// <summary>
        /// Wrapper over FillPaths that returns a new set on each call.
        /// </summary>
        internal static HashSet<string> Paths(AdvAssetContext context,
            IEnumerable<DialogueLine> lines)
        {
            var paths = new HashSet<string>();
            FillPaths(context, lines, paths);
            return paths;
        }

        /// <summary>
        /// Clears paths first. The set then collapses duplicates when several lines share the same
        /// art.
        /// </summary>
        internal static void FillPaths(AdvAssetContext context,
            IEnumerable<DialogueLine> lines, HashSet<string> paths)
        {
            paths.Clear();
            if (context.Scene != null)
            {
                // Both scene standees and the scene background (prefixed with Art.BgRoot) are kept
                // whatever line is current.
                Standee(context.Scene.player.standeePath);
                Standee(context.Scene.opp.standeePath);
                if (!string.IsNullOrEmpty(context.Scene.backgroundId))
                    paths.Add(Art.BgRoot + context.Scene.backgroundId);
            }
            Standee(context.StandeeId);
            // Art already on stage is kept along with the upcoming lines.
            DialogueStageState<DialogueLine> visible = context.Visible;
            Visible(visible.Standee);
            Visible(visible.Background);
            Visible(visible.Cg);
            foreach (var line in lines) Visible(line);

            void Standee(string id)
            {
                if (!string.IsNullOrEmpty(id)) paths.Add(Art.StandeeKey(id));
            }
            void Visible(DialogueLine line)
            {
                if (line == null) return;
                Standee(line.lineStandeeId);
                if (!string.IsNullOrEmpty(line.backgroundResourcePath))
                    paths.Add(line.backgroundResourcePath);
                // CG paths are left out entirely while the CG display mode is Off.
                if (context.CgMode != CgDisplayMode.Off &&
                    !string.IsNullOrEmpty(line.cgResourcePath))
                    paths.Add(line.cgResourcePath);
            }
        }
    }
}
