/*
 * Draws the touch input help as a modal on a 1280 by 720 layout. A backdrop that invokes the close
 * callback comes first, then a centred panel with a title and gold rule. Two sections of key and
 * action rows follow, then a close button. The panel height is worked out from row counts before
 * anything is laid out, so RowsH has to match exactly what Section consumes.
 */
using System;
using QuareTor.UI;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Pocket
{
    internal static class HelpUi
    {
        const float PanelW = 900f;
        const float PadX = 40f;
        const float KeyW = 280f;   // 左の列。
        const float ColGap = 16f;
        const float RowH = 32f;
        const float SectionTopPad = 4f;
        const float SectionTitleH = 24f;
        const float SectionTitleGap = 10f;
        const float SectionBottomPad = 8f;

        public static void Draw(Transform root, Font font, Action onClose)
        {
            var reading = UiInputHelp.Reading(UiInputProfile.Touch, GameSettings.VoiceEnabled);
            var system = UiInputHelp.System(UiInputProfile.Touch);

            UiModal.Backdrop(root, "OverlayCurtain", 0.6f, onClose);

            // Sums the title area, both sections, the RowH gap between them, the button and its
            // gap, and the bottom margin. With 3 reading rows and 2 system rows this gives
            // 86+142+32+110+16+42+18 = 446, so y = (720-446)/2 = 137.
            var h = 86f + RowsH(reading) + RowH + RowsH(system) + ColGap + 42f + 18f;
            var w = PanelW;
            var x = (1280f - w) * 0.5f;
            var y = (720f - h) * 0.5f;
            UiModal.Panel(root, x, y, w, h, true);

            var title = Ui.Label(root, font, "操作説明", x, y + ColGap, w, 30f, 22,
                new Color(1f, 0.92f, 0.7f), TextAnchor.MiddleCenter);
            title.fontStyle = FontStyles.Bold;
            ModalFx.RevealLine(Ui.Band(root, UiTheme.GoldAt(0.4f), x + w * 0.5f - 90f, y + 50f, 180f,
                    2f), root);

            // The first section starts below the title rule plus one section title height.
            var top = y + 62f + SectionTitleH;
            top += Section(root, font, "よみすすめ", reading, x + PadX, top, w - PadX * 2f, 1);
            top += RowH;
            top += Section(root, font, "システム", system, x + PadX, top, w - PadX * 2f, 2);

            var close = Ui.Button(root, font, "閉じる", x + w * 0.5f - 110f, top + ColGap, 220f, 42f,
                () => onClose?.Invoke());
            Ui.SetFontSize(close, 16);
            Ui.StyleButton(close, new Color(0.26f, 0.34f, 0.22f));
        }

        static float RowsH((string, string)[] rows)
        {
            // The 38 is SectionTopPad+SectionTitleH+SectionTitleGap (4+24+10), and the trailing 8
            // equals Section's own bottom margin, so for n rows both give 46+32n.
            return 38f + rows.Length * RowH + 8f;
        }

        static float Section(Transform root, Font font, string title, (string keys, string does)[] rows,
            float x, float y, float w, int order)
        {
            var head = Ui.Label(root, font, title, x, y + SectionTopPad, w, SectionTitleH, 16,
                new Color(0.86f, 0.74f, 0.5f));
            head.fontStyle = FontStyles.Bold;
            // The order value is passed to RevealLine, 1 for the first section and 2 for the
            // second.
            ModalFx.RevealLine(Ui.Band(root, UiTheme.GoldAt(0.3f), x, y + SectionTopPad + SectionTitleH + 4f, w,
                    1.5f), root, order);

            var cur = y + SectionTopPad + SectionTitleH + SectionTitleGap;
            // The action column starts 296 units in, after the key column and one gap.
            const float col2 = KeyW + ColGap;
            foreach (var (keys, does) in rows)
            {
                // Labels are 6 units shorter than a row, which leaves spacing between rows.
                Ui.Label(root, font, keys, x, cur, KeyW, RowH - 6f, 15, new Color(0.92f, 0.9f, 0.86f));
                Ui.Label(root, font, does, x + col2, cur, w - col2, RowH - 6f, 15,
                    new Color(0.78f, 0.76f, 0.72f));
                cur += RowH;
            }

            // Returns the height used from y, so the caller can advance its cursor.
            return cur - y + 8f;
        }
    }
}
