/*
 * Builds and rebinds one reusable row of the backlog list. Create assembles the row once: an
 * invisible select button carrying a BacklogRowFx, name and body labels, and a voice chip holding
 * a three-bar wave driven by BacklogWaveMotion. Bind places those controls for whichever line the
 * row now shows and resets its feedback and wave state. SetPlaying switches the chip's label and
 * wave. The select and replay callbacks read index when clicked, so they report the row's current
 * binding rather than the one it was built with.
 */
using System;
using QuareTor.Data;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace QuareTor.UI
{
    /// <summary>The retained controls of the backlog's fixed-row viewport.</summary>
    internal sealed class BacklogRowView
    {
        public int index;
        public Button button;
        public TMP_Text name, body;
        public Button voice;
        public TMP_Text voiceLabel;
        public BacklogRowFx fx;
        public RectTransform[] wave;
        public bool playing;
        BacklogWaveMotion _waveMotion;

        /// <summary>
        /// A plain invisible button carrying the row's feedback, the speaker
        /// name, the pre-wrapped body and a voice replay chip with a three-bar wave.
        /// </summary>
        internal static BacklogRowView Create(Transform parent, Font font, float width, float h,
            int nameSize, int bodySize, Action<int> select, Action<int> replay)
        {
            var view = new BacklogRowView();
            // The button is 6 px shorter than the row height, leaving a gap below each row.
            view.button = UiModal.InvisibleButton(parent, "BacklogSelect", 0, 0, width, h - 6f, () => select(view.index), scrollToVisible: true);
            // Unity's automatic navigation is turned off, so selection does not move between rows
            // through Selectable navigation.
            view.button.navigation = new Navigation { mode = Navigation.Mode.None };
            view.fx = BacklogRowFx.Create(view.button);
            view.name = Ui.Label(view.button.transform, font, "", 16f, 4, width - 32, 26, nameSize, UiTheme.Gold, TextAnchor.UpperLeft);
            view.body = Ui.Label(view.button.transform, font, "", 16f, 30,
                width - 32, h - 40, bodySize, new Color(0.94f, 0.93f, 0.9f), TextAnchor.UpperLeft);
            // Wrapping is off, so line breaks come only from the text passed to Bind.
            view.body.textWrappingMode = TextWrappingModes.NoWrap;
            view.body.lineSpacing = 20f;
            view.voice = Ui.Button(view.button.transform, font, "再生", 0,
                0, 92f, 44f, () => replay(view.index));
            view.voice.gameObject.name = "BacklogVoice";
            view.voiceLabel = view.voice.GetComponentInChildren<TMP_Text>();
            // The margin shifts the label right, away from the wave bars at x 12 to 22.
            view.voiceLabel.margin = new Vector4(14f, 0, 0, 0);
            view.wave = new RectTransform[3];
            var waveRoot = new GameObject("VoiceWave", typeof(RectTransform));
            waveRoot.transform.SetParent(view.voice.transform, false);
            Ui.PlaceTopLeft((RectTransform)waveRoot.transform, 0, 0, 30f, 44f);
            for (int i = 0; i < 3; i++)
                view.wave[i] = Ui.Panel(waveRoot.transform, UiTheme.GoldAt(0.8f), 12 + i * 4, 15, 2, 14, raycastTarget: false).rectTransform;
            view._waveMotion = waveRoot.AddComponent<BacklogWaveMotion>();
            view._waveMotion.Init(view.wave);
            return view;
        }

        /// <param name="selected">The selected row, -1 for none.</param>
        /// <param name="voiceIndex">The row whose voice is playing.</param>
        internal void Bind(int i, DialogueLine line, float y, float h, float width, float speakerGap,
            float bodyTop, string player, string opponent, string text, int selected, int voiceIndex)
        {
            index = i;
            bool hasVoice = !string.IsNullOrEmpty(line.voiceId);
            if (voice != null)
            {
                // Only spoken rows show the voice button.
                if (voice.gameObject.activeSelf != hasVoice) voice.gameObject.SetActive(hasVoice);
                if (hasVoice)
                    Ui.PlaceTopLeft((RectTransform)voice.transform, width - 108f, 2f + speakerGap, 92f, 44f);
            }
            Ui.PlaceTopLeft((RectTransform)button.transform, 0, y, width, h - 6f);
            // Narrator rows indent the body to 36 instead of 16 and show an empty name.
            float textLeft = line.speaker == DialogueSpeaker.Narrator ? 36 : 16;
            Ui.PlaceTopLeft(body.rectTransform, textLeft, bodyTop, width - textLeft - 16f, h - bodyTop - 10f);
            // For spoken rows the name is narrowed to width minus 136, so it ellipsizes before
            // reaching the voice chip.
            Ui.PlaceTopLeft(name.rectTransform, 16f, 8f + speakerGap, width - (hasVoice ? 136 : 32), 28f);
            name.textWrappingMode = TextWrappingModes.NoWrap;
            name.overflowMode = TextOverflowModes.Ellipsis;
            name.richText = false;
            name.color = line.speaker == DialogueSpeaker.Player ? new Color(0.68f, 0.8f, 0.82f) : UiTheme.Gold;
            string speaker = line.speaker == DialogueSpeaker.Narrator ? "" :
                line.speaker == DialogueSpeaker.Player ? player : opponent;
            // Text is assigned only when it differs, so rebinding a row to the same line leaves
            // its labels untouched.
            if (name.text != speaker) name.text = speaker;
            if (body.text != text) body.text = text;
            button.gameObject.SetActive(true);
            // Selected -1 matches no index, so no row then shows selection.
            this.fx.Bind(i == selected, i == voiceIndex);
            _waveMotion.ResetTo(i == voiceIndex);
        }

        /// <summary>Switches the voice chip between play and stop and drives its wave.</summary>
        internal void SetPlaying(bool playing, float now)
        {
            this.playing = playing;
            string label = playing ? "停止" : "再生";
            // The label is written only when it changes between stop and play.
            if (voiceLabel.text != label) voiceLabel.text = label;
            _waveMotion.SetPlaying(playing);
        }
    }
}
