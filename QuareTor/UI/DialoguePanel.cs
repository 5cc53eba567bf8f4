/*
 * Runs a visual-novel conversation screen. It shows two standees, a text window that reveals
 * characters one at a time, a nameplate, choice buttons, control pills, CG and backdrop layers,
 * and a scrollable log that only builds the rows in view. Begin binds a timeline and resets the
 * session. Draw builds the whole UI tree under one root. Each frame, UpdateFrame or Update runs
 * TickFrame, which animates visuals and passes input through overlays, shortcuts and the skip
 * toggle before reading progress. Line changes go through AdvanceLine and EnterLine, and either
 * refresh the existing tree in place or return true so the host redraws. Buttons and callbacks
 * only set flags on _requests, and the tick consumes those flags.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using QuareTor.Data;
using UnityEngine;
using UnityEngine.UI;

namespace QuareTor.UI
{
    /// <summary>
    /// ビジュアルノベル方式の会話ウィンドウ。人物の立ち絵と台詞窓を表示し、
    /// 窓のクリックや決定入力で次の行へ送る。自動送り・スキップ・早送り・会話ログを持つ。
    /// 行ごとに立ち絵と効果の状態を再計算する。
    /// </summary>
    public class DialoguePanel
    {
        /// <summary>
        /// Requests handed back to the host through TakeHostRequest. Each member has an explicit
        /// integer value, so its number stays the same even if members are reordered.
        /// </summary>
        public enum HostAction
        {
            None = 0,
            Menu = 1,
            Finish = 2,
            Backlog = 3,
        }

        /// <summary>
        /// The plain "next" arrow uses the small box and font. The Cue sizes are used when
        /// CuesCgAdvance reports that the next line changes the CG picture.
        /// </summary>
        const float CursorBox = 18f;
        const float CursorBoxCue = 28f;
        const int CursorFontSize = 11;
        const int CursorFontCue = 18;
        /// <summary>
        /// Horizontal space between the last visible character and the advance arrow. It is also
        /// subtracted from the body width so the arrow always has room.
        /// </summary>
        const float CursorGap = 8f;
        const float NamePlateRadius = 10f;
        /// <summary>
        /// Builds a new faint white colour on every read. It is used for the nameplate outline.
        /// </summary>
        static Color NamePlateLine => new Color(1f, 1f, 1f, 0.08f);

        /// <summary>
        /// Re-exports the control pill geometry from DialogueChrome, so callers can reach it
        /// through this panel type.
        /// </summary>
        public const float PillTopY = DialogueChrome.PillTopY;
        public const float PillHeight = DialogueChrome.PillHeight;
        public const float PillRightX = DialogueChrome.PillRightX;
        public static float ControlPillsBottom => DialogueChrome.ControlPillsBottom;

        // 会話ログの窓
        const float BacklogX = 120f;
        /// <summary>
        /// The log window sits in the 1280x720 reference space used for every full-screen placement
        /// here. With X 120 and width 1040 there are 120 px on each side; with Y 50 and height 620
        /// there are 50 px above and below.
        /// </summary>
        const float BacklogY = 50f;
        const float BacklogW = 1040f;
        const float BacklogH = 620f;
        /// <summary>
        /// Name and body sizes for log rows. The body size is multiplied by
        /// GameSettings.ReadingScale and rounded before it is measured.
        /// </summary>
        const float BacklogRowGap = 8f;
        const int BacklogNameSize = 15;
        const int BacklogBodySize = 17;

        /// <summary>
        /// Base typewriter rate, passed to the advance clock together with the text speed setting
        /// and the line's own speed factor. At a combined factor of 1, a 76-character line takes
        /// about two seconds.
        /// </summary>
        const float CharsPerSec = 38f;
        public const int BodyMaxLines = 2;
        /// <summary>
        /// Sentinel written into _shown to mean "everything is revealed". ShownCount clamps it to
        /// the text length, and RevealedAll treats any value at or above the length as complete.
        /// </summary>
        const float ShownAll = 99999f;

        /// <summary>
        /// These read DialogueLayout.Current on every access, so they follow whichever layout
        /// profile is active at the moment of the read.
        /// </summary>
        static float PortraitW => DialogueLayout.Current.PortraitWidth;
        static float PortraitH => DialogueLayout.Current.PortraitHeight;
        static float PlayerCx => DialogueLayout.Current.PlayerX;
        static float OppCx => DialogueLayout.Current.OpponentX;
        static float PlayerCy => DialogueLayout.Current.PlayerY;
        static float OppCy => DialogueLayout.Current.OpponentY;
        static float PlayerPortraitScale => DialogueLayout.Current.PlayerScale;
        /// <summary>
        /// Body width is the window width minus padding on both sides, minus the large cue arrow
        /// box and its gap. The wider arrow size is reserved even while the small arrow shows, so
        /// wrapped text does not change when the cue style switches.
        /// </summary>
        public static float BodyWidth => DialogueLayout.Current.WindowWidth - DialogueLayout.Current.WindowPadding * 2f - CursorBoxCue - CursorGap;
        public static int BodyFontSize => DialogueLayout.Current.BodyFontSize;
        static float ChoiceW => DialogueLayout.Current.ChoiceWidth;
        static float ChoiceH => DialogueLayout.Current.ChoiceHeight;
        static float ChoiceGap => DialogueLayout.Current.ChoiceGap;
        static int ChoiceFontSize => DialogueLayout.Current.ChoiceFontSize;

        /// <summary>本文を写す会話窓の幾何。読みやすさの設定を反映した値をここに集約する（Draw／Tick 共用）。</summary>
        internal sealed class WindowMetrics
        {
            /// <summary>会話窓の外枠と内側の余白。</summary>
            public float X, Y, W, H, Radius, PadX, NameInsetX, NamePadX;
            /// <summary>名札。</summary>
            public float NameY, NameH;
            /// <summary>
            /// Nameplate font size, copied straight from the layout. Unlike the body, it is not
            /// scaled by the reading size.
            /// </summary>
            public int NameSize;
            public float BodyY;
            public int BodySize;
            /// <summary>
            /// LineSpacing is scaled by ReadingScale. BodyH is the height of the text box inside
            /// the window.
            /// </summary>
            public float LineSpacing, BodyH;
            /// <summary>
            /// Right and Bottom are derived from the position and size, so they follow any rewrite
            /// of X, Y, W and H.
            /// </summary>
            public float Right => X + W;
            public float Bottom => Y + H;
            /// <summary>
            /// Same formula as the static BodyWidth, but it uses this instance's padding. Both
            /// EnsureWrap and the body label are sized from it.
            /// </summary>
            public float BodyW => W - PadX * 2f - CursorBoxCue - CursorGap;
        }
        /// <summary>
        /// Every read rewrites and returns the single shared _readingMetrics object. A reference
        /// kept from an earlier read changes whenever Win is read again.
        /// </summary>
        internal WindowMetrics Win
        {
            get
            {
                // The window drops to the bottom of the screen when a CG covers the stage, or when
                // the host forces it there.
                bool bottom = CgTakesStage || ForceBottomWindow;
                DialogueLayoutProfile layout = DialogueLayout.Current;
                WindowMetrics m = _readingMetrics;
                m.X = layout.WindowX; m.W = layout.WindowWidth; m.Radius = layout.WindowRadius;
                m.PadX = layout.WindowPadding; m.NameInsetX = layout.NameInset; m.NamePadX = layout.NamePadding;
                m.NameY = layout.NameY; m.NameH = layout.NameHeight; m.NameSize = layout.NameFontSize;
                m.BodyY = layout.BodyY;
                // Example: a layout body size of 20 at a reading scale of 1.25 gives 25.
                m.BodySize = Mathf.RoundToInt(BodyFontSize * GameSettings.ReadingScale);
                m.LineSpacing = layout.LineSpacing * GameSettings.ReadingScale;
                // At reading size 0 the layout's fixed body height is used. Otherwise the height
                // is six times the scaled font size from Ui.Fs plus NamePlateRadius (10). If Ui.Fs
                // returned 24, BodyH would be 24*6+10 = 154.
                m.BodyH = GameSettings.ReadingSizeIndex == 0
                    ? layout.BodyHeight
                    : Ui.Fs(m.BodySize) * 6f + NamePlateRadius;
                // The outer height stacks the body offset, the body height and the bottom padding,
                // so a larger reading size makes the window taller.
                m.H = m.BodyY + m.BodyH + layout.BottomPadding;
                // Bottom placement measures up from the 720 px screen edge. With a margin of 20
                // and a height of 200, Y is 720-20-200 = 500. Otherwise the window sits at the
                // layout's top.
                m.Y = bottom ? 720 - layout.WindowBottomMargin - m.H : layout.WindowTop;
                return m;
            }
        }
        /// <summary>
        /// The one backing object that Win reuses, so reading the layout creates no new object per
        /// frame.
        /// </summary>
        readonly WindowMetrics _readingMetrics = new WindowMetrics();

        /// <summary>
        /// The nameplate is built once in DrawNamePlate and then reused. Only its width, fade and
        /// text change afterwards.
        /// </summary>
        Image _nameFill, _nameOutline;  // 名札の塗りと輪郭
        TMP_Text _nameLabel;
        /// <summary>
        /// Width animation state for ApplyNameplate. The width eases from From to To over 0.12 s,
        /// starting at _nameResizeAt.
        /// </summary>
        float _nameWidthFrom, _nameWidthTo, _nameResizeAt;
        /// <summary>
        /// Fade animation state. The plate alpha moves from From to To over 0.12 s, starting at
        /// _nameFadeAt, and is multiplied by the UI alpha.
        /// </summary>
        float _nameFadeFrom, _nameFadeTo, _nameFadeAt;

        /// <summary>立ち絵一体。明暗・登場・向きの反転・絵の差し替えの演出を扱う。</summary>
        class Portrait
        {
            /// <summary>
            /// Length in seconds of a lunge effect. Apply uses it to turn the remaining _fxTime
            /// into progress p.
            /// </summary>
            const float FxDuration = 0.42f;
            readonly float _centerX, _centerY;
            /// <summary>
            /// When the facing asked for in Begin differs from this side's natural facing, _flip
            /// mirrors the sprite horizontally.
            /// </summary>
            readonly PortraitFacing _faceToward;    // この向きのスプライトをそのまま配れば、相手へ体を向ける
            readonly float _sizeScale;
            Sprite _sprite;
            // 複数フレームの立ち絵は、経過時間からフレームを選ぶ。
            Sprite[] _frames;
            /// <summary>
            /// Frame rate for animated standees. Example: after 0.9 s with 4 frames, (int)(0.9*8) =
            /// 7, and 7 % 4 picks frame 3.
            /// </summary>
            const float StandeeFps = 8f;
            bool _flip;
            /// <summary>
            /// Light level of the standee, from 0 (dimmed listener) to 1 (speaker). Animate moves
            /// it toward the target at 6 units per second.
            /// </summary>
            float _lit;
            DialogueFx _fx;
            float _fxTime;
            bool _wasTalking;
            /// <summary>
            /// Starts at 0.26 when this standee begins talking. Apply turns the remaining time into
            /// a small rise and enlargement that peaks halfway.
            /// </summary>
            float _speakPunch;                      // 発話開始の小跳ね（残り秒、0へ減衰）
            float _offsetX, _offsetY;
            bool _solo;                      // true なら画面中央に1人で立つ
            bool _turned;                    // 台本の指定で向きを反転する
            bool _shown;                     // 表示中か（新たに表示されたら登場演出を始める）
            /// <summary>
            /// Delay in seconds before the entrance starts. AdvanceEnter passes any overshoot into
            /// the appear progress.
            /// </summary>
            float _enterWait;
            float _enterDur;
            readonly string _defaultFrom;
            float _animTime;                 // フレーム送り用の経過秒（再描画時も保つ）
            RectTransform _rt;
            Image _img;
            Image _swapImg;                  // 絵の切り替え直後だけ前の絵を重ねてクロスフェードする
            float _swapFade;
            /// <summary>
            /// Packs the x offset, y offset and extra scale into one Vector3, which PlayerPlacement
            /// exposes.
            /// </summary>
            public Vector3 Placement => new Vector3(_offsetX, _offsetY, _extraScale);
            internal int LayoutCount { get; private set; }
            internal int FrameCount { get; private set; }

            /// <summary>
            /// At least two frames are needed for the sprite to animate. HasArt below accepts a
            /// single frame or a plain sprite.
            /// </summary>
            bool HasAnimatedFrames => _frames != null && _frames.Length > 1;

            public string Name { get; private set; }
            public bool HasArt => _sprite != null || (_frames != null && _frames.Length > 0);

            float _extraScale = 1f;
            /// <summary>
            /// Apply maps this 0 to 1 progress onto a horizontal scale that flips through zero.
            /// </summary>
            float _turnT = 1f;               // 0 = 直前まで向いていた側，1 = 新しい向き。
            /// <summary>
            /// Entrance progress. StandeeEnter turns it into a slide offset and an alpha.
            /// </summary>
            float _appear = 1f;              // 会話シーンへの登場（0→1）
            string _enterKind = "fade";
            string _enterFrom = "";
            /// <summary>
            /// Set by every state change. Apply skips all layout work while it is false and the
            /// enter value is unchanged.
            /// </summary>
            bool _layoutDirty = true;
            /// <summary>
            /// NaN never compares as equal to a number, so the first Apply after Draw always lays
            /// the standee out.
            /// </summary>
            float _lastEnter = float.NaN;

            /// <summary>
            /// The centre and scale are fixed at construction. The default entrance side comes from
            /// whether the centre is in the right half of the 1280 px screen (x at or above 640).
            /// </summary>
            public Portrait(float centerX, float centerY, PortraitFacing faceToward, float sizeScale = 1f)
            {
                _centerX = centerX;
                _centerY = centerY;
                _faceToward = faceToward;
                _sizeScale = sizeScale;
                _defaultFrom = StandeeEnter.DefaultFrom(centerX >= 640);
            }

            /// <summary>
            /// Resets the standee for a new conversation. Light is set directly from the talking
            /// flag, so there is no lighting fade at the start. _shown is set true before
            /// CompleteEnter, so a later NoteShown(true) does not replay an entrance for the first
            /// draw.
            /// </summary>
            public void Begin(string name, Sprite sprite, PortraitFacing facing, bool talking, Sprite[] frames = null, float extraScale = 1f, float offsetX = 0, float offsetY = 0)
            {
                Name = name;
                _sprite = sprite;
                _frames = frames;
                _flip = facing != _faceToward;
                _lit = talking ? 1f : 0f;
                _fx = DialogueFx.None;
                _fxTime = 0f;
                _extraScale = extraScale;
                _offsetX = offsetX; _offsetY = offsetY;
                _shown = true;
                CompleteEnter();
                _enterKind = "fade"; _enterFrom = ""; _enterDur = 0f;
                _animTime = 0f; _layoutDirty = true;
            }

            /// <summary>
            /// Tests read these counters through PortraitLayoutCount and OppPortraitFrameCount to
            /// check how much work Apply did.
            /// </summary>
            internal void ResetPerfCounters() { LayoutCount = 0; FrameCount = 0; }

            /// <summary>
            /// Marks the layout dirty only when the solo flag actually changes, so repeated calls
            /// cost nothing.
            /// </summary>
            public void SetSolo(bool solo)
            {
                if (_solo == solo) return;
                _solo = solo; _layoutDirty = true;
            }

            /// <summary>
            /// A change from hidden to shown restarts a default fade entrance from zero. Staying
            /// shown, or being hidden, leaves the entrance alone.
            /// </summary>
            public void NoteShown(bool shown)
            {
                if (shown && !_shown)
                {
                    _appear = 0f; _enterWait = 0f; _enterDur = 0f;
                    _enterKind = "fade"; _enterFrom = "";
                    _layoutDirty = true;
                }
                _shown = shown;
            }

            /// <summary>
            /// An empty kind becomes "fade" and an empty origin becomes this side's default.
            /// Negative delay or duration is clamped to zero. With snap, the entrance completes at
            /// once.
            /// </summary>
            public void StartEnter(string kind, string from, float delay, float sec, bool snap)
            {
                _enterKind = string.IsNullOrEmpty(kind) ? "fade" : kind;
                _enterFrom = string.IsNullOrEmpty(from) ? _defaultFrom : from;
                _enterWait = Mathf.Max(0f, delay);
                _enterDur = Mathf.Max(0f, sec);
                _appear = 0f; _shown = true; _layoutDirty = true;
                if (snap) CompleteEnter();
            }

            public void CompleteEnter()
            {
                // 登場済みの再入場を always-dirty にしない。状態が実際に変わるときだけ次 Apply で計算する。
                if (_enterWait <= 0f && _appear >= 1f) { _enterWait = 0f; _appear = 1f; return; }
                _enterWait = 0f; _appear = 1f; _layoutDirty = true;
            }

            /// <summary>
            /// Only a real change restarts the turn animation, so setting the same facing on every
            /// frame does not restart it.
            /// </summary>
            public void SetTurned(bool turned)
            {
                if (_turned == turned) return;
                _turned = turned;
                _turnT = 0f;
                _layoutDirty = true;
            }

            /// <summary>同じ行のキャッシュ再描画でもホストを作り直さず、本体画像だけをすり替える</summary>
            public void SetSprite(Sprite sprite, Sprite[] frames = null)
            {
                _sprite = sprite;
                _frames = frames;
                _animTime = 0f;
                if (_swapImg != null)
                {
                    UnityEngine.Object.Destroy(_swapImg.gameObject);
                    _swapImg = null;
                }
                _swapFade = 0f;
                if (_img == null) return;
                ApplyFrame(CurrentSpriteFrame());
            }

            void BeginSwapFade(Sprite from)
            {
                if (_swapImg != null) UnityEngine.Object.Destroy(_swapImg.gameObject);
                _swapImg = Centered(_rt, from, Vector2.zero);
                _swapFade = 1f;
            }

            /// <summary>
            /// Registers the sprite with ImageCacheBudget and only assigns it when it differs, so
            /// an unchanged frame does not dirty the Image.
            /// </summary>
            void ApplyFrame(Sprite sprite)
            {
                if (_img == null) return;
                ImageCacheBudget.KeepAlive(_img.gameObject, sprite);
                if (_img.sprite != sprite) _img.sprite = sprite;
            }

            /// <summary>
            /// A null or empty frame array falls back to the single sprite. The modulo keeps the
            /// index within the frame count, and the negative check keeps it in range if the
            /// product is ever negative.
            /// </summary>
            Sprite CurrentSpriteFrame()
            {
                if (_frames == null || _frames.Length == 0) return _sprite;
                int f = (int)(_animTime * StandeeFps) % _frames.Length;
                if (f < 0) f += _frames.Length;
                return _frames[f];
            }

            /// <summary>
            /// Creates the standee container sized to the portrait box with a centred pivot, plus a
            /// centred image inside it. It sets dirty and NaN so the next Apply positions
            /// everything. Apply does nothing until this has run.
            /// </summary>
            public void Draw(Transform root)
            {
                GameObject go = new GameObject("Standee", typeof(RectTransform));
                go.transform.SetParent(root, false);
                _rt = (RectTransform)go.transform;
                Ui.PlaceTopLeft(_rt, 0, 0, PortraitW, PortraitH);
                _rt.pivot = new Vector2(0.5f, 0.5f);
                _img = Centered(_rt, CurrentSpriteFrame(), Vector2.zero);
                ImageCacheBudget.KeepAlive(_img.gameObject, _img.sprite);
                _layoutDirty = true;
                _lastEnter = float.NaN;
            }

            /// <summary>
            /// Anchors the image to the centre of its parent with preserveAspect on, so sprites of
            /// any shape fit inside the portrait box without stretching.
            /// </summary>
            static Image Centered(Transform parent, Sprite sprite, Vector2 offset)
            {
                Image img = Ui.Panel(parent, Color.white, 0, 0, PortraitW, PortraitH, false);
                img.sprite = sprite;
                img.preserveAspect = true;
                RectTransform rt = (RectTransform)img.transform;
                Vector2 centerAnchor = new Vector2(0.5f, 0.5f);
                rt.anchorMax = centerAnchor;
                rt.anchorMin = centerAnchor;
                rt.pivot = new Vector2(0.5f, 0.5f);
                rt.sizeDelta = new Vector2(PortraitW, PortraitH);
                rt.anchoredPosition = offset;
                return img;
            }

            /// <summary>
            /// Only the two lunge effects animate the standee. Other DialogueFx values are ignored
            /// here; PlayLineFx sends shakes and hits to the screen effects instead.
            /// </summary>
            public void Kick(DialogueFx fx)
            {
                if (fx != DialogueFx.LungeLeft && fx != DialogueFx.LungeRight) return;
                _fx = fx; _fxTime = FxDuration; _layoutDirty = true;
            }

            /// <summary>状態だけを進める。呼び出し側が各 Apply の必要性を決める</summary>
            public bool Animate(bool talking, float dt, bool snapEnter = false)
            {
                // Only the moment talking starts triggers the speaking punch. A speaker who keeps
                // talking over several lines does not bounce again.
                if (talking && !_wasTalking) { _speakPunch = 0.26f; _layoutDirty = true; }
                _wasTalking = talking;
                float lit = talking ? 1f : 0f;
                // Collects every reason to redo the layout. When none applies, the method returns
                // whether frames still animate, so the caller keeps calling Apply to step frames.
                bool visualWork = _layoutDirty || !Mathf.Approximately(_lit, lit) || _fxTime > 0 || _speakPunch > 0 || _turnT < 1 || _enterWait > 0 || _appear < 1 || _swapFade > 0 || (snapEnter && (_appear < 1 || _enterWait > 0));
                if (HasAnimatedFrames && dt > 0f) _animTime += dt;
                if (!visualWork) return HasAnimatedFrames;
                if (!Mathf.Approximately(_lit, lit))
                {
                    // Light moves 6 units per second, so a full switch between listener and
                    // speaker takes about 1/6 s.
                    _lit = Mathf.MoveTowards(_lit, lit, dt * 6f);
                    _layoutDirty = true;
                }
                if (_fxTime > 0) { _fxTime = Mathf.Max(0, _fxTime - dt); _layoutDirty = true; }
                if (_speakPunch > 0) { _speakPunch = Mathf.Max(0, _speakPunch - dt); _layoutDirty = true; }
                // The turn duration comes from UxTuning, with a 0.05 s floor to avoid dividing by
                // zero or an instant flip.
                if (_turnT < 1f) { _turnT = Mathf.Min(1f, _turnT + dt / Mathf.Max(0.05f, UxTuning.StandeeTurnSec)); _layoutDirty = true; }
                // Snapping, used while skipping, fast-forwarding or with reduced motion, jumps
                // straight to the finished entrance instead of advancing it.
                if (snapEnter)
                    CompleteEnter();
                else if (_enterWait > 0f || _appear < 1f) { AdvanceEnter(dt); _layoutDirty = true; }
                // 差し替え前の絵を短いクロスフェードで消す。
                if (_swapFade > 0f)
                {
                    // The old sprite's overlay fades out over StandeeSwapSec and is destroyed when
                    // it reaches zero.
                    _swapFade = Mathf.Max(0f, _swapFade - dt / Mathf.Max(0.01f, UxTuning.StandeeSwapSec));
                    _layoutDirty = true;
                    if (_swapFade <= 0f && _swapImg != null) { UnityEngine.Object.Destroy(_swapImg.gameObject); _swapImg = null; }
                }
                return true;
            }

            void AdvanceEnter(float dt)
            {
                // Time left over after the delay carries into the appear progress. Example: 0.05 s
                // of wait and a 0.1 s frame leave 0.05 s for appearing.
                if (_enterWait > 0f)
                {
                    _enterWait -= dt;
                    if (_enterWait > 0f) return;
                    dt = -_enterWait; _enterWait = 0f;
                }
                if (_appear >= 1f || dt <= 0f) return;
                // Without a duration from the script, UxTuning.StandeeEnterSec is used, with the
                // same 0.05 s floor.
                float sec = _enterDur > 0f ? _enterDur : UxTuning.StandeeEnterSec;
                _appear = Mathf.Min(1f, _appear + dt / Mathf.Max(0.05f, sec));
            }

            public void Apply(float enter)
            {
                if (_rt == null || _img == null) return;
                // Frame stepping runs before the dirty check, so animated standees keep playing
                // even when nothing else changes.
                if (HasAnimatedFrames)
                {
                    Sprite frame = CurrentSpriteFrame();
                    if (_img.sprite != frame)
                    {
                        ApplyFrame(frame);
                        FrameCount++;
                    }
                }
                // The early return keeps idle standees from rewriting their transform and colour
                // every frame.
                if (!_layoutDirty && Mathf.Approximately(enter, _lastEnter)) return;
                _layoutDirty = false;
                _lastEnter = enter;
                LayoutCount++;
                float shake = 0, bob = 0;
                if (_fxTime > 0f)
                {
                    // p goes from 0 to 1 as the lunge plays. LungeRight rises and falls once, up
                    // to 26 px at p = 0.5. LungeLeft shakes sideways by up to 8 px, with the shake
                    // shrinking linearly to zero.
                    float p = 1f - _fxTime / FxDuration;          // 0→1 経過
                    if (_fx == DialogueFx.LungeRight) bob = Mathf.Sin(p * Mathf.PI) * 26f;       // 上へ一度跳ねて戻す
                    else if (_fx == DialogueFx.LungeLeft) shake = Mathf.Sin(p * 42f) * 8f * (1f - p); // 横ブレ（減衰）
                }
                // A solo standee is always fully lit and centred at x 640, whatever its own centre
                // and offset are.
                float lit = _solo ? 1f : _lit;
                float cx = _solo ? 640f : _centerX + _offsetX;
                // 話者はわずかに大きく、上へ寄る。
                float speakLead = _speakPunch > 0f ? Mathf.Sin((1f - _speakPunch / 0.26f) * Mathf.PI) : 0f;
                // Listeners are drawn at 94% and speakers at 100%, with up to 5% more at the peak
                // of the punch. Example: scale 1, extra 1, lit 1 and a peak punch give 1.05.
                float s = _sizeScale * _extraScale * (0.94f + 0.06f * lit) * (1f + speakLead * 0.05f);
                // Speakers are raised 8 px, plus up to 6 px at the punch peak. The value is
                // negated below because anchored positions grow upward while the layout values
                // grow downward.
                float y = _centerY + _offsetY - 8f * lit - speakLead * 6f;
                Vector2 appearPos = StandeeEnter.SlideOffset(_enterKind, _enterFrom, _appear, UxTuning.StandeeSlidePx);
                Ui.SetAnchored(_rt, new Vector2(
                    cx + shake + appearPos.x,
                    -y + bob + appearPos.y));
                // 向きの反転は横の scale を -1↔1 へ短く補間する。turnT は Animate で 0→1 に進む。
                float facingSign = (_flip ^ _turned) ? -1f : 1f;
                // -cos(turnT*pi) runs from -1 to 1, so the horizontal scale passes through zero
                // (edge-on) at turnT 0.5 and ends on the new facing.
                float animatedSign = _turnT < 1f ? facingSign * -Mathf.Cos(_turnT * Mathf.PI) : facingSign;
                Vector3 targetScale = new Vector3(animatedSign * s, s, 1f);
                if (_rt.localScale != targetScale) _rt.localScale = targetScale;
                // 聞き手は暗く、話者は白へ。絵が無いときは色板で示す。
                Color c = UiTheme.ListenerTint;
                // Without a sprite, a coloured plate stands in, moving between a dark and a warmer
                // tone with the light level.
                Color target = _img.sprite != null ? Color.Lerp(c, Color.white, lit) : Color.Lerp(new Color(0.2f, 0.2f, 0.24f), new Color(0.42f, 0.38f, 0.34f), lit);
                // 反転の途中は暗くする
                float frontness = Mathf.Lerp(0.42f, 1f, Mathf.Abs(animatedSign));
                target.r *= frontness; target.g *= frontness; target.b *= frontness;
                // The panel-wide enter value is multiplied by the standee's own entrance alpha.
                // AppearAlpha is told whether the delay has run out.
                target.a = enter * StandeeEnter.AppearAlpha(_enterKind, _appear, _enterWait <= 0f);
                Ui.SetColor(_img, target);
                if (_swapImg != null)
                {
                    // The outgoing sprite uses the same tint, with its alpha scaled by the
                    // crossfade that remains.
                    Color before = target;
                    before.a = target.a * _swapFade;
                    Ui.SetColor(_swapImg, before);
                }
            }
        }
        /// <summary>
        /// Both standees are built when the panel is created, using the layout values current at
        /// that time. They keep those centres even if DialogueLayout.Current changes later.
        /// </summary>
        readonly Portrait _player = new Portrait(PlayerCx, PlayerCy, PortraitFacing.Right, PlayerPortraitScale);
        readonly Portrait _opp = new Portrait(OppCx, OppCy, PortraitFacing.Left, DialogueLayout.Current.OpponentScale);

        readonly DialogueAudio _audio = new DialogueAudio();
        /// <summary>
        /// Lines, index, tags and choice state all live in the timeline held by the reading
        /// session. Rebinding the session swaps all of them together.
        /// </summary>
        DialogueTimeline _timeline => _reading.Timeline;
        /// <summary>
        /// A set of request flags written by buttons, hotspots and callbacks. The tick reads and
        /// clears them, so a click only acts during the next update.
        /// </summary>
        internal readonly DialogueRequests _requests = new DialogueRequests();
        readonly DialogueReadingSession _reading = new DialogueReadingSession();
        readonly DialogueControlsView _controls = new DialogueControlsView();

        // ---------- 呼出側への通知・設定 ----------
        public Func<DialogueLine, bool> PrepareLine;
        /// <summary>
        /// ResetSession clears ForceBottomWindow, ClickToFinish and HidePlayerPortrait, so a host
        /// must set them after Begin. AllowBacklogJump is not reset.
        /// </summary>
        public bool ForceBottomWindow;
        public bool ClickToFinish;
        public bool HidePlayerPortrait;
        public Action<int, DialogueLine> OnLineEntered;
        public Action<string> OnCgDisplayChanged;
        public Action<DialogueLine> ResolveStandee;
        public Action<int, int> OnChoicePicked;
        public Func<DialogueLine, bool> IsLineRead;
        public bool AllowBacklogJump;

        // ---------- 会話ログ ----------
        Transform _backlogHost;
        Transform _backlogLayer;
        BacklogEntranceFx _backlogEntrance;
        BacklogChromeFx _backlogBarFx;
        Image _backlogTopFade;
        Image _backlogBottomFade;
        GameObject _backlogBar;
        Button _backlogLatest;
        BacklogScrollRect _backlogView;
        RectTransform _backlogContent;
        internal float _backlogViewportH;
        internal float _backlogWidth;
        Button _backlogResume;
        Font _backlogFont;
        Func<int, float> _backlogBodyTopMeasure;
        /// <summary>
        /// -1 means the log UI must be rebuilt. Otherwise it holds how many rows the current log UI
        /// covers.
        /// </summary>
        int _backlogBuiltCount = -1;
        /// <summary>
        /// The reading size the log was built for. A change triggers a full rebuild in SyncBacklog.
        /// </summary>
        int _backlogBuiltSize = -1;
        readonly DialogueBacklogSession _backlogSession = new DialogueBacklogSession();
        /// <summary>
        /// Index of the log row whose voice is replaying, or -1 for none.
        /// </summary>
        int _backlogVoice = -1;
        readonly BacklogMetrics _backlogMetrics = new BacklogMetrics();
        /// <summary>
        /// Row virtualisation: _backlogRows maps line indexes to live rows, _backlogPool holds
        /// inactive rows for reuse, and _backlogRetired is a scratch list for removing entries
        /// while iterating.
        /// </summary>
        readonly List<int> _backlogRetired = new List<int>();
        readonly Dictionary<int, BacklogRowView> _backlogRows = new Dictionary<int, BacklogRowView>();
        readonly Stack<BacklogRowView> _backlogPool = new Stack<BacklogRowView>();
        /// <summary>
        /// -1 forces the next RenderBacklogRows to recompute the visible range.
        /// </summary>
        int _backlogFirst = -1;
        int _backlogLast = -1;

        // ---------- 読み進めの状態 ----------
        bool _chromeSuspended;
        TMP_Text _advanceEcho;
        Vector2 _advanceHome;
        bool _advanceWasReveal;
        bool _waitingSkip;
        /// <summary>
        /// Compared each tick with the input frame's interruption counter. A change means input was
        /// cut off, so held modes are dropped.
        /// </summary>
        int _interruption;
        /// <summary>
        /// Wheel input is ignored until this time. It is also set just after the log closes, so the
        /// same scroll cannot advance the text.
        /// </summary>
        float _wheelQuietUntil;
        /// <summary>
        /// Holds a frame only while TickInputResult runs. InputFrame falls back to _lastFrame
        /// outside that window.
        /// </summary>
        DialogueInputFrame? _frame;
        DialogueInputFrame _lastFrame;
        /// <summary>
        /// Increases once for each resolved choice. TickInputResult and UpdateReadingProgress
        /// compare it before and after a tick.
        /// </summary>
        int _choiceResolutionRevision;
        bool _cgExitCanRefresh;
        float _tickNow;
        int _wrapFontSize;
        /// <summary>
        /// Set by BindPlayback and consumed by the next Begin, which binds it instead of building a
        /// timeline from the plain line list.
        /// </summary>
        DialogueTimeline _pendingPlayback;
        bool _lineWasRead;
        WheelGate _wheelGate;
        TouchGesture _touchGesture;
        bool _touchSkipHeld;
        bool _suppressTapAdvance;
        int _lastTouchCount;
        /// <summary>
        /// Seconds before the window and standees start their entrance. It counts down in
        /// AnimatePortraits.
        /// </summary>
        float _enterDelay;
        /// <summary>
        /// Window entrance progress, rising 3.2 per second (about 0.31 s in total). _portraitEnter
        /// is the standee layer's counterpart.
        /// </summary>
        float _enter;
        float _portraitEnter;
        bool _uiHidden;
        bool _ffHeld;
        /// <summary>
        /// Counts rebuild requests so tests can check how often the screen asked to be rebuilt.
        /// </summary>
        internal int RebuildRequests;
        RectTransform _windowBody;
        bool _drawnSolo;
        bool _sceneFading;
        bool _sceneFadeRebuild;
        bool _wasFinished;
        UiActivationGate _choiceInputGate;
        CanvasGroup _choicesGroup;
        CanvasGroup _windowGroup;
        RectTransform _windowRt;
        float _winStyleFromY;
        bool _windowMotionSettled;
        bool _nameplateMotionSettled;
        RectTransform _shakeRoot;
        RectTransform _namePlateRt;
        CanvasGroup _namePlateGroup;
        string _wrapText;
        internal TMP_Text _msgText;
        TMP_Text _cursor;
        Vector2 _cursorHome;
        bool _cursorPlaced;
        Image _windowFillImg;
        internal Font _font;
        MonoBehaviour _host;
        internal bool _cgExitRebuild;
        float _portraitExitStartAlpha;
        Transform _portraitLayer;
        CanvasGroup _portraitGroup;

        /// <summary>演出付きセリフの台帳を渡す。Begin が Lines を作る前に呼ぶ</summary>
        internal void BindPlayback(DialogueTimeline playback) { _pendingPlayback = playback; }
        float _uiAlpha = 1f;                 // UI ごと消すトグルの減衰値
        /// <summary>
        /// Starting at -999 keeps the echo arrow invisible until the first real advance.
        /// </summary>
        float _advanceAt = -999f;            // 最後に送った時刻（送り反応の演出用）
        float _nameLastUiAlpha = -1f;        // 名札の可視適用を、状態や経過時間が変わったときだけ行う
        /// <summary>
        /// Index of a line waiting for PrepareLine, or -1. While it is set, ProgressionPaused is
        /// true.
        /// </summary>
        int _waitingLine = -1;

        internal List<DialogueLine> _lines
        {
            get => _timeline.Lines;
            // Assigning replaces the timeline's line list rather than this panel keeping its own.
            set => _timeline.Replace(value);
        }
        internal int _index
        {
            get => _timeline.Index;
            set => _timeline.Index = value;
        }
        /// <summary>
        /// Visual state such as the CG, background, standee and filter is looked up for the current
        /// index on each access.
        /// </summary>
        internal DialogueStageState<DialogueLine> VisualState => _timeline.States.At(_lines, _index);
        internal string LoopId(int ch) => VisualState.Loop(ch);

        DialogueAdvanceClock _advanceClock => _reading.Clock;
        internal float _shown { get => _advanceClock.Shown; set => _advanceClock.Shown = value; }
        float _typePause { get => _advanceClock.Pause; set => _advanceClock.Pause = value; }
        bool _skipMode { get => _reading.SkipMode; set => _reading.SkipMode = value; }
        internal float SkipDelayForTests { get => _reading.SkipRemaining; set => _reading.SkipRemaining = value; }
        /// <summary>
        /// Shares its backing value with SkipDelayForTests, so tests and the skip toggle see the
        /// same countdown.
        /// </summary>
        float _skipTick { get => _reading.SkipRemaining; set => _reading.SkipRemaining = value; }
        /// <summary>
        /// Opening starts the log lifetime. Setting false resets it at once, with no closing
        /// animation; CloseBacklog is the animated path.
        /// </summary>
        internal bool _backlogOpen
        {
            get => _backlogSession.Lifetime.IsOpen;
            set
            {
                if (value == _backlogOpen) return;
                if (value) _backlogSession.Lifetime.Open();
                else _backlogSession.Lifetime.Reset();
            }
        }
        internal void QueueAutoToggleForTests() { _requests.AutoToggle = true; }
        internal void QueueSkipForTests() { _requests.Skip = true; }
        /// <summary>背景を適用した回数。</summary>
        internal int BackdropApplyCount { get => _backdrop.ApplyCount; set => _backdrop.ApplyCount = value; }
        internal float _autoWait { get => _advanceClock.AutoRemaining; set => _advanceClock.AutoRemaining = value; }
        float _autoWaitTotal { get => _advanceClock.AutoTotal; set => _advanceClock.AutoTotal = value; }
        /// <summary>
        /// Tags that restore and HasTag work with. Because it is a list, restoring the same tags
        /// twice keeps both copies.
        /// </summary>
        List<string> _tags => _timeline.Tags;                 // 会話を読み終えた印（この会話を読んだか判定）
        HashSet<int> _choiceDone => _timeline.ChoiceDone;     // 選択肢を選んだ行
        int _choiceFocus = -1;
        /// <summary>
        /// Infinity means no choices are on screen. Otherwise it holds the time their fade began.
        /// _choiceGateAt remembers which fade time the input gate was last armed for.
        /// </summary>
        float _choiceFadeAt = float.PositiveInfinity;
        float _choiceGateAt = float.PositiveInfinity;
        readonly List<CanvasGroup> _choiceButtonGroups = new List<CanvasGroup>();

        // ---------- 会話シーンの視覚演出 ----------
        // 会話窓の位置が変わったときの補間。0 が変更前、1 で完了。
        float _winStyleT = 1f;
        /// <summary>
        /// NaN means no window has been placed yet, so the first NoteWindowStyle records the
        /// position without sliding.
        /// </summary>
        float _winPrevY = float.NaN;

        readonly DialogueChoiceState _choiceState = new DialogueChoiceState();

        readonly DialogueScreenEffects _screenEffects = new DialogueScreenEffects();

        /// <summary>
        /// Starting with an invalid speaker value makes the first real speaker count as a change.
        /// </summary>
        DialogueSpeaker _lastNameplateSpeaker = (DialogueSpeaker)(-1);    // 名札の出入りを話者交代に合わせる
        float _speakerChangedAt = -10f;
        int _wrapIndex = -1;                  // 整形済み表示テキストの行番号
        float _wrapWidth = -1f;
        /// <summary>
        /// -1 forces UpdateCursorBlink to apply a style on its next run.
        /// </summary>
        int _cursorStyle = -1;                // 0 は次へ送る矢印、1 は CG 切り替えの手掛かり
        /// <summary>
        /// -1 forces the first ApplyWindow to push the fill opacity.
        /// </summary>
        float _windowFillAlpha = -1f;         // 窓の塗りに最後に適用した不透明度

        readonly DialogueCgView _cg = new DialogueCgView();
        internal UnityEngine.UI.Graphic CgImage => _cg.Image;
        internal UnityEngine.UI.Graphic CgPrevImage => _cg.PrevImage;
        internal bool CgExiting => _cg.Exiting;
        internal DialogueCgView CgViewForTests => _cg;
        readonly DialogueBackdropView _backdrop = new DialogueBackdropView();
        /// <summary>会話が終わった（最後の行をすべて見せた）かどうか。</summary>
        public bool Finished => (_lines.Count == 0 || (_index >= _lines.Count - 1 && RevealedAll)) && !ChoicePending;
        /// <summary>会話ログを開いている間。</summary>
        public bool BacklogOpen => _backlogOpen;
        /// <summary>CG 表示設定メニューを開いている間。</summary>
        public bool CgMenuOpen => _controls.CgMenuOpen;
        /// <summary>ログ・メニュー・UI 非表示・暗転・行の準備待ちなどで進行が止まっているか。</summary>
        public bool ProgressionPaused => BacklogOpen || CgMenuOpen || UiHidden || SceneFading || DialogueTuner.Active || _waitingLine >= 0;
        public bool UiHidden => _uiHidden;
        public bool SceneFading => _sceneFading;

        /// <summary>この会話を読み終えたことがあるか。</summary>
        public bool HasTag(string tag) { return _tags.Contains(tag); }

        /// <summary>選択肢が指定した飛び先。呼出側が取り出す。</summary>
        public string PendingJump
        {
            get => _timeline.PendingJump;
            private set => _timeline.PendingJump = value;
        }

        /// <summary>スキップ中または早送り中</summary>
        public bool FastForwarding => (_skipMode && _reading.LineRead) || InputFrame.CtrlHeld || _touchSkipHeld || _ffHeld;

        // ---------- 呼出側からの状態操作 ----------
        public bool TakeFinishQueued() { bool q = _requests.Finish; _requests.Finish = false; return q; }
        public HostAction TakeHostRequest(bool acceptFinish, out int backlogLine) { return _requests.TakeHost(acceptFinish, out backlogLine); }
        /// <summary>
        /// Same read-and-clear pattern: a second call returns null until a new jump is set.
        /// </summary>
        public string TakePendingJump() { string j = PendingJump; PendingJump = null; return j; }
        public int LineIndex => _index;
        public int TakeBacklogJump() { int line = _requests.BacklogLine; _requests.BacklogLine = -1; return line; }
        public void SetEnterDelay(float sec) { _enterDelay = Mathf.Max(0f, sec); }
        public void RestartLineAudio() { PlayLineFx(true, false); }
        /// <summary>
        /// The index is clamped to the line range, so an empty list seeks to 0. Entrances are
        /// completed and visual effects are suppressed, but the line's audio still plays.
        /// </summary>
        public void SeekTo(int index) { _waitingLine = -1; _enter = _portraitEnter = 1f; _player.CompleteEnter(); _opp.CompleteEnter(); EnterLine(Mathf.Clamp(index, 0, Mathf.Max(0, _lines.Count - 1)), true, false); }
        public void RestoreTags(IEnumerable<string> tags) { if (tags != null) _tags.AddRange(tags); }
        /// <summary>
        /// Marks a line's choice as resolved, so ChoicePending stays false for that index.
        /// </summary>
        public void MarkChoiceDone(int index) { _choiceDone.Add(index); }

        internal void SetPlayerStandee(Sprite sprite, Sprite[] frames) => _player.SetSprite(sprite, frames);
        internal Vector3 PlayerPlacement => _player.Placement;
        /// <summary>
        /// Applies the standee for the current visual state again, for a host whose PrepareLine has
        /// just loaded its art.
        /// </summary>
        internal void RefreshPreparedStandee() => ApplyLineStandee();
        public void SetOppStandee(Sprite sprite, Sprite[] frames = null) => _opp.SetSprite(sprite, frames);
        internal int PortraitLayoutCount => _player.LayoutCount + _opp.LayoutCount;
        internal int OppPortraitFrameCount => _opp.FrameCount;
        internal void ResetPortraitPerfCounters() { _player.ResetPerfCounters(); _opp.ResetPerfCounters(); }
        /// <summary>
        /// Lets tests step standee motion without a full tick.
        /// </summary>
        internal void TickPortraitMotion(float dt) => AnimatePortraits(dt);

        internal void KickOppFx(DialogueFx fx) { _opp.Kick(fx); }
        internal void StartOppEnter(string kind, string from, float delay, float sec, bool snap) { _opp.StartEnter(kind, from, delay, sec, snap); }
        // ---------- 状態 ----------
        bool RevealedAll => DisplayText.Length <= (int)_shown;
        /// <summary>
        /// A missing line or null text reads as an empty string, so the checks that follow need no
        /// null tests.
        /// </summary>
        string CurrentText => _index < _lines.Count ? _lines[_index].text ?? "" : "";
        DialogueLine CurrentLine => _index < _lines.Count ? _lines[_index] : null;
        internal DialogueLine ActiveLine => CurrentLine;
        /// <summary>
        /// With no current line, the opponent is treated as the speaker.
        /// </summary>
        DialogueSpeaker CurrentSpeaker => CurrentLine == null ? DialogueSpeaker.Opponent : CurrentLine.speaker;
        /// <summary>
        /// Only the player and opponent have standees. Narrator lines, or any other speaker, give
        /// null, so no nameplate name or lunge applies.
        /// </summary>
        Portrait Speaking => CurrentSpeaker == DialogueSpeaker.Player ? _player : CurrentSpeaker == DialogueSpeaker.Opponent ? _opp : null;

        /// <summary>読み返しビューと送り手掛かりが同じ表示文を使うように、整形済み文を返す</summary>
        string DisplayText => _wrapIndex == _index && _wrapText != null ? _wrapText : CurrentText;

        List<DialogueChoice> CurrentChoices
        {
            get
            {
                DialogueLine cur = CurrentLine;
                // An empty choice list is treated like no choices, so later checks only need a
                // null test.
                return cur != null && cur.choices != null && cur.choices.Count > 0 ? cur.choices : null;
            }
        }
        /// <summary>
        /// Choices wait until the text is fully revealed and are skipped once the line is in
        /// _choiceDone.
        /// </summary>
        bool ChoicePending => CurrentChoices != null && !_choiceDone.Contains(_index) && RevealedAll;
        DialogueLine ActiveCgLine => ActiveCgLineAt(_index);
        DialogueLine ActiveCgLineAt(int index) => _timeline.States.At(_lines, index).Cg;
        DialogueLine ActiveBackgroundLine => ActiveBackgroundLineAt(_index);
        DialogueLine ActiveBackgroundLineAt(int index) => _timeline.States.At(_lines, index).Background;

        // ---------- 会話ログ ----------
        int _backlogPendingResume { get => _backlogSession.PendingResume; set => _backlogSession.PendingResume = value; }
        int _backlogReadIndex { get => _backlogSession.ReadIndex; set => _backlogSession.ReadIndex = value; }
        int _backlogAnchorRow { get => _backlogSession.AnchorRow; set => _backlogSession.AnchorRow = value; }
        float _backlogAnchorFraction { get => _backlogSession.AnchorFraction; set => _backlogSession.AnchorFraction = value; }
        bool _backlogAnchorAtEnd { get => _backlogSession.AnchorAtEnd; set => _backlogSession.AnchorAtEnd = value; }
        bool _backlogRestoreAnchor { get => _backlogSession.RestoreAnchor; set => _backlogSession.RestoreAnchor = value; }
        bool _backlogNeedsEntrance { get => _backlogSession.NeedsEntrance; set => _backlogSession.NeedsEntrance = value; }
        bool _backlogClosing => _backlogSession.Lifetime.Closing;
        internal bool BacklogClosing => _backlogClosing;
        bool _backlogClosedDirty { get => _backlogSession.ClosedDirty; set => _backlogSession.ClosedDirty = value; }
        List<float> _backlogStarts => _backlogMetrics.Starts;
        List<float> _backlogHeights => _backlogMetrics.Heights;
        Dictionary<DialogueLine, string> _backlogWrapCache => _backlogMetrics.Text;
        internal Dictionary<int, Button> _backlogButtons => _backlogRows.ToDictionary(p => p.Key, p => p.Value.button);
        internal int BacklogMeasuredRows => _backlogMetrics.MeasuredRows;
        int _backlogFontSize => _backlogMetrics.FontSize;
        int _backlogSelected { get => _backlogSession.Selected; set => _backlogSession.Selected = value; }
        internal float _backlogNormalized { get => _backlogSession.Normalized; set => _backlogSession.Normalized = value; }

        void SyncBacklog()
        {
            // Nothing can be built before Draw has supplied a root and a font.
            if (_shakeRoot == null || _font == null) return;
            if (!_backlogOpen)
            {
                if (_backlogLayer != null) _backlogLayer.gameObject.SetActive(false);
                return;
            }
            if (_backlogLayer == null)
            {
                GameObject go = new GameObject("DialogueBacklogLayer", typeof(RectTransform));
                go.transform.SetParent(_shakeRoot, false);
                Ui.PlaceTopLeft((RectTransform)go.transform, 0, 0, 1280, 720);
                _backlogLayer = go.transform;
                _backlogBuiltCount = -1;
            }
            _backlogLayer.gameObject.SetActive(true);
            _backlogLayer.SetAsLastSibling();
            // The log covers lines up to and including the current one. At index 4 of 10 lines it
            // holds 5 rows.
            int count = Mathf.Min(_index + 1, _lines.Count);
            // A full rebuild happens on first use, when the view is gone, or when the reading size
            // changed. The scroll position is saved first if the row count is unchanged, so
            // RestoreBacklogPosition can return to it.
            if (_backlogBuiltCount < 0 || _backlogView == null || _backlogBuiltSize != GameSettings.ReadingSizeIndex)
            {
                if (_backlogBuiltCount == count && _backlogView != null) RememberBacklogPosition();
                Ui.ClearChildren(_backlogLayer, null);
                DrawBacklog(_backlogLayer, _font);
                _backlogBuiltCount = count;
                _backlogBuiltSize = GameSettings.ReadingSizeIndex;
            }
            else
            {
                // New lines since the last build: the new rows are measured, the content is
                // resized, and every live row goes back to the pool so RenderBacklogRows binds
                // them again.
                if (_backlogBuiltCount != count)
                {
                    // 行が増えた分だけ測り直し、表示中の行は作り直す
                    BuildBacklogMetrics(_font, _backlogWidth);
                    float contentH = _backlogStarts.Count == 0 ? _backlogViewportH : _backlogStarts[_backlogStarts.Count - 1] + _backlogHeights[_backlogHeights.Count - 1];
                    _backlogContent.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, Mathf.Max(_backlogViewportH, contentH));
                    foreach (BacklogRowView row in _backlogRows.Values)
                    {
                        row.button.gameObject.SetActive(false);
                        _backlogPool.Push(row);
                    }
                    _backlogRows.Clear();
                    _backlogFirst = _backlogLast = -1;
                    _backlogBuiltCount = count;
                }
                _backlogHost = _backlogLayer;
                // On reopen over an existing layer, the modal entrance plays again and the saved
                // position is restored.
                if (_backlogNeedsEntrance)
                {
                    ModalFx.Reopen(_backlogLayer, "dlg.backlog");
                    _backlogEntrance?.Restart();
                    RestoreBacklogPosition();
                }
                SelectBacklogRow(_backlogSelected);
            }
            _backlogNeedsEntrance = false;
        }

        void ReplayBacklogVoice(int index)
        {
            // Ignored while closing, for bad indexes, and just after a drag, so releasing a scroll
            // does not replay a voice.
            if (_backlogClosing || index < 0 || index >= _lines.Count || BacklogDragBlocksClick) return;
            // Pressing the row that is already playing stops it, so the row works as a toggle.
            if (_backlogVoice == index && _audio.VoicePlaying)
            {
                StopBacklogVoice();
                return;
            }
            DialogueLine line = _lines[index];
            if (line == null) return;
            if (_audio.ReplayVoice(line.voiceId, line.voiceVolume)) _backlogVoice = index;
            UpdateBacklogVoice();
        }

        internal void DrawBacklog(Transform root, Font font)
        {
            // Clears every reference to the previous log UI, so stale objects are not touched if
            // the log is closed.
            _backlogView = null;
            _backlogBarFx = null;
            _backlogBar = null;
            _backlogTopFade = _backlogBottomFade = null;
            _backlogLatest = _backlogResume = null;
            _backlogRows.Clear();
            _backlogPool.Clear();
            if (!_backlogOpen) return;
            _backlogFont = font;
            _backlogHost = root;
            // ModalFx.Wrap returns a wrapper, and everything below is built inside it so the modal
            // animation moves it all together.
            root = ModalFx.Wrap(root, "dlg.backlog", 0f, 0.16f, false);
            _backlogEntrance = root.gameObject.AddComponent<BacklogEntranceFx>();
            // Clicking the dimmed backdrop only queues a close. UpdateDialogueOverlays acts on it
            // during the next tick.
            UiModal.Backdrop(root, "OverlayCurtain", 0.6f, () => _requests.BacklogClose = true);
            float x = BacklogX, y = BacklogY, w = BacklogW, h = BacklogH;
            Ui.Window(root, UiTheme.BacklogFill, x, y, w, h, 16f, 0.45f, true);
            Ui.Label(root, font, "会話ログ", x + 24f, y + 14f, 520f, 30f, 22, Color.white, TextAnchor.UpperLeft);
            Ui.CloseButton(root, font, x + w - 64f, y + 4f, 52f, () => _requests.BacklogClose = true);

            // With the default constants: list x 144, list y 108, width 976, viewport height 490.
            // PrepareBacklogMetrics and WarmBacklogMetrics measure with the same 976 width
            // (1040-64).
            float listX = x + 24f, listY = y + 58f, listW = w - 64f, viewH = h - 130f;
            GameObject viewport = new GameObject("DialogueBacklogViewport", typeof(RectTransform), typeof(Image), typeof(RectMask2D), typeof(BacklogScrollRect));
            viewport.transform.SetParent(root, false);
            Ui.PlaceTopLeft((RectTransform)viewport.transform, listX, listY, listW, viewH);
            viewport.GetComponent<Image>().color = Color.clear;
            _backlogView = viewport.GetComponent<BacklogScrollRect>();
            _backlogView.horizontal = false;
            _backlogView.vertical = true;
            _backlogView.movementType = ScrollRect.MovementType.Elastic;
            _backlogView.elasticity = 0.065f;
            _backlogView.decelerationRate = 0.045f;
            _backlogView.verticalScrollbarVisibility = ScrollRect.ScrollbarVisibility.AutoHide;
            _backlogView.inertia = true;
            _backlogView.scrollSensitivity = UxTuning.BacklogWheelStepPx;
            _backlogView.viewport = (RectTransform)viewport.transform;

            GameObject list = new GameObject("DialogueBacklogList", typeof(RectTransform));
            list.transform.SetParent(viewport.transform, false);
            _backlogContent = (RectTransform)list.transform;
            _backlogWidth = listW;
            _backlogViewportH = viewH;
            BuildBacklogMetrics(font, listW);
            float contentH = _backlogStarts.Count == 0 ? viewH : _backlogStarts[_backlogStarts.Count - 1] + _backlogHeights[_backlogHeights.Count - 1];
            Ui.PlaceTopLeft(_backlogContent, 0, 0, listW, Mathf.Max(viewH, contentH));
            _backlogView.content = _backlogContent;
            // Normalized 1 means the top and 0 the bottom. Example: content 1490 tall in a 490
            // viewport at normalized 0 starts 1000 px down, showing the latest rows.
            _backlogContent.anchoredPosition = new Vector2(0, Mathf.Max(0, contentH - viewH) * (1f - _backlogNormalized));
            _backlogFirst = _backlogLast = -1;
            RestoreBacklogPosition();
            // Every scroll change saves the anchor, refreshes visible rows and updates the fades
            // and buttons, so they follow drags and inertia.
            _backlogView.onValueChanged.AddListener(v =>
            {
                _backlogNormalized = Mathf.Clamp01(v.y);
                RememberBacklogPosition();
                RenderBacklogRows();
                RefreshBacklogChrome();
            });

            // スクロールバー
            Image bar = Ui.Panel(root, Color.clear, listX + listW + 2f, listY, 30f, viewH, true);
            bar.name = "BacklogScrollbar";
            _backlogBar = bar.gameObject;
            Ui.Panel(bar.transform, new Color(1f, 1f, 1f, 0.045f), 13f, 0f, 4f, viewH, false);
            Scrollbar scrollbar = bar.gameObject.AddComponent<Scrollbar>();
            scrollbar.direction = Scrollbar.Direction.BottomToTop;
            Image handle = Ui.Panel(bar.transform, Color.clear, 0f, 0f, 30f, 40f, true);
            handle.rectTransform.offsetMin = Vector2.zero;
            handle.rectTransform.offsetMax = Vector2.zero;
            scrollbar.handleRect = handle.rectTransform;
            scrollbar.targetGraphic = handle;
            // The scrollbar starts at the content's current offset without firing its change
            // event. With nothing to scroll it shows full (1).
            scrollbar.SetValueWithoutNotify(_backlogView.Maximum <= 0f ? 1f : 1f - _backlogContent.anchoredPosition.y / _backlogView.Maximum);
            _backlogView.verticalScrollbar = scrollbar;
            Image thumb = Ui.Round(handle.transform, UiTheme.GoldAt(0.42f), 0f, 0f, 5f, 40f, 3f, false);
            thumb.rectTransform.anchorMin = new Vector2(0.5f, 0f);
            thumb.rectTransform.anchorMax = new Vector2(0.5f, 1f);
            thumb.rectTransform.pivot = new Vector2(0.5f, 0.5f);
            thumb.rectTransform.anchoredPosition = Vector2.zero;
            thumb.rectTransform.sizeDelta = new Vector2(5f, 0f);
            _backlogBarFx = bar.gameObject.AddComponent<BacklogChromeFx>();
            _backlogBarFx.Init(_backlogView, thumb);

            Color edge = UiTheme.BacklogEdge;
            _backlogTopFade = Ui.Fade(root, edge, listX, listY, listW, 18f, true);
            _backlogBottomFade = Ui.Fade(root, edge, listX, listY + viewH - 18f, listW, 18f, false);

            // Hidden entirely when the host disallows jumps. Otherwise it is enabled only while a
            // row is selected.
            _backlogResume = Ui.Button(root, font, "ここから再開", x + w - 210f, y + h - 64f, 186f, 48f, ResumeBacklogSelection);
            _backlogResume.name = "BacklogResume";
            Ui.SetFontSize(_backlogResume, 20);
            _backlogResume.interactable = AllowBacklogJump && _backlogSelected >= 0;
            _backlogResume.gameObject.SetActive(AllowBacklogJump);

            // Scrolls to the bottom, then renders, and plays the arrival effect on the last row
            // once it is bound.
            _backlogLatest = Ui.Button(root, font, "最新へ", listX, y + h - 64f, 132f, 48f, () =>
            {
                _backlogView.MoveTo(_backlogView.Maximum, false, () =>
                {
                    RenderBacklogRows();
                    if (_backlogRows.TryGetValue(_backlogStarts.Count - 1, out BacklogRowView last)) last.fx.Arrive();
                });
            });
            Ui.SetFontSize(_backlogLatest, 20);
            _backlogLatest.GetComponentInChildren<TMP_Text>().margin = new Vector4(22f, 0f, 0f, 0f);
            BacklogLatestArrow.Create(_backlogLatest, font);
            _backlogLatest.name = "BacklogLatest";

            // Starting at child index 1, every other child of the wrapped root joins the staggered
            // entrance. The list parts use a 0.04 step and the rest 0.02.
            for (int i = 1; i < root.childCount; i++)
            {
                Transform child = root.GetChild(i);
                bool listPart = child == viewport.transform || child == _backlogTopFade.transform || child == _backlogBottomFade.transform;
                _backlogEntrance.Add(child, listPart ? 0.04f : 0.02f);
            }
            _backlogEntrance.Restart();
            RenderBacklogRows();
            SelectBacklogRow(_backlogSelected);
            RefreshBacklogChrome();
        }

        internal void BuildBacklogMetrics(Font font, float width)
        {
            // Measures every remaining row in one call, using int.MaxValue where the coroutine
            // passes 8 and the warm-up passes 2.
            _backlogMetrics.Measure(_lines, Mathf.Min(_index + 1, _lines.Count), font, width, Mathf.RoundToInt(BacklogBodySize * GameSettings.ReadingScale), BacklogBodyTop, int.MaxValue);
        }

        /// <summary>ログの行寸法を数フレームに分けて測る</summary>
        internal IEnumerator PrepareBacklogMetrics(Font font)
        {
            // Runs as a coroutine, yielding one frame between passes until every row up to the
            // current line has a start offset.
            int count = Mathf.Min(_index + 1, _lines.Count);
            do
            {
                _backlogMetrics.Measure(_lines, count, font, BacklogW - 64f, Mathf.RoundToInt(BacklogBodySize * GameSettings.ReadingScale), _backlogBodyTopMeasure ?? (_backlogBodyTopMeasure = BacklogBodyTop), 8);
                if (_backlogStarts.Count < count) yield return null;
            } while (_backlogStarts.Count < count);
        }

        void WarmBacklogMetrics()
        {
            // Measures a couple of rows per tick while the log is closed, so opening it later has
            // less to measure.
            if (_font == null || _backlogOpen) return;
            _backlogMetrics.Measure(_lines, Mathf.Min(_index + 1, _lines.Count), _font, BacklogW - 64f, Mathf.RoundToInt(BacklogBodySize * GameSettings.ReadingScale), _backlogBodyTopMeasure ?? (_backlogBodyTopMeasure = BacklogBodyTop), 2);
        }

        void TruncateBacklogMetrics(int count)
        {
            // Drops measurements beyond count. Choice branches call this, because the lines after
            // the current index are replaced.
            _backlogMetrics.Truncate(count);
        }

        /// <summary>見えている範囲の行だけを生成し、外れた行はプールへ戻す</summary>
        internal void RenderBacklogRows()
        {
            // No content or no measured rows leaves the current rows as they are.
            if (_backlogContent == null || _backlogStarts.Count == 0) return;
            // Clamped at zero so an elastic overscroll above the top still maps to the first row.
            float top = Mathf.Max(0f, _backlogContent.anchoredPosition.y);
            int first = FindBacklogRow(top);
            int last = FindBacklogRow(top + _backlogViewportH);
            // Same range as last time: nothing to bind, so scrolling within one set of rows is
            // cheap.
            if (first == _backlogFirst && last == _backlogLast) return;
            _backlogFirst = first;
            _backlogLast = last;
            _backlogRetired.Clear();
            foreach (KeyValuePair<int, BacklogRowView> pair in _backlogRows)
            {
                if (pair.Key < first || pair.Key > last) _backlogRetired.Add(pair.Key);
            }
            foreach (int key in _backlogRetired)
            {
                BacklogRowView row = _backlogRows[key];
                row.button.gameObject.SetActive(false);
                _backlogPool.Push(row);
                _backlogRows.Remove(key);
            }
            // Pooled rows are reused before new ones are created. Every row gets Bind, so a pooled
            // row takes on its new line's height and text.
            for (int i = first; i <= last; i++)
            {
                if (_backlogRows.ContainsKey(i)) continue;
                DialogueLine line = _lines[i];
                float start = _backlogStarts[i];
                float height = _backlogHeights[i];
                BacklogRowView row;
                if (_backlogPool.Count > 0)
                {
                    row = _backlogPool.Pop();
                }
                else
                {
                    row = BacklogRowView.Create(_backlogContent, _backlogFont, _backlogWidth, height, BacklogNameSize, _backlogFontSize, index =>
                    {
                        if (BacklogDragBlocksClick || _backlogClosing) return;
                        _backlogView.CancelFollow();
                        SelectBacklogRow(index);
                    }, ReplayBacklogVoice);
                }
                // The wrap cache is keyed by line, and BuildBacklogMetrics fills it while
                // measuring, so each visible line already has its wrapped text here.
                row.Bind(i, line, start, height, _backlogWidth, BacklogSpeakerGap(i), BacklogBodyTop(i), _player.Name, _opp.Name, _backlogWrapCache[line], _backlogSelected, _backlogVoice);
                _backlogRows.Add(i, row);
                SetBacklogVoiceState(row, i == _backlogVoice);
            }
        }

        int FindBacklogRow(float y)
        {
            return _backlogMetrics.FindRow(y);
        }

        void SelectBacklogRow(int index)
        {
            bool changed = _backlogSelected != index;
            // Anything outside the measured rows clears the selection to -1.
            _backlogSelected = index >= 0 && index < _backlogStarts.Count ? index : -1;
            foreach (KeyValuePair<int, BacklogRowView> pair in _backlogRows)
                pair.Value.fx.SetState(pair.Key == _backlogSelected, pair.Key == _backlogVoice);
            if (_backlogResume != null)
                _backlogResume.interactable = AllowBacklogJump && _backlogSelected >= 0;
            if (_backlogResume != null)
            {
                Ui.SetButtonEmphasis(_backlogResume, _backlogResume.interactable);
                Ui.SetButtonFocused(_backlogResume, _backlogResume.interactable);
                // The pulse plays only when the selection moves to a new row while jumping is
                // allowed, and not with reduced UI motion.
                if (changed && _backlogResume.interactable && !GameSettings.ReduceUiMotion)
                    _backlogResume.GetComponent<UiButtonHoverFx>()?.Pulse();
            }
        }

        internal void ResumeBacklogSelection()
        {
            // Refuses rows past the current line, as well as requests while closing or while jumps
            // are disallowed.
            if (!_backlogOpen || _backlogClosing || !AllowBacklogJump || _backlogSelected < 0 || _backlogSelected > _index) return;
            // The jump is not applied here. CompleteBacklogClose moves it into
            // _requests.BacklogLine after the close animation ends.
            _backlogPendingResume = _backlogSelected;
            if (_backlogRows.TryGetValue(_backlogSelected, out BacklogRowView row)) row.fx.Commit();
            CloseBacklog();
        }

        static int CountLines(string text)
        {
            int count = 1;
            if (text != null)
            {
                foreach (char ch in text)
                {
                    if (ch == '\n') count++;
                }
            }
            return count;
        }

        internal void OpenBacklog()
        {
            // The log is closed here, so any skip mode is also switched off before it opens.
            if (_backlogOpen) return;
            SuspendChrome();
            // 同じ行で開き直したときは前回の読み位置へ戻す
            bool restore = _backlogReadIndex == _index && _backlogAnchorRow >= 0;
            _backlogRestoreAnchor = restore;
            if (!restore)
            {
                _backlogNormalized = 0f;
                _backlogSelected = -1;
            }
            _backlogOpen = true;
            _skipMode = false; ApplyModePills();
            _backlogNeedsEntrance = true;
            ModalFx.Opened("dlg.backlog");
            SyncBacklog();
        }

        internal void CloseBacklog()
        {
            if (!_backlogOpen || _backlogClosing) return;
            RememberBacklogPosition();
            StopBacklogVoice();
            _backlogView?.CancelFollow();
            // BeginClose returns the completion callback. With no host or outside play mode, it
            // runs at once instead of after ModalFx.
            Action complete = _backlogSession.Lifetime.BeginClose(CompleteBacklogClose);
            if (_backlogHost == null || !Application.isPlaying)
                complete?.Invoke();
            else
                ModalFx.Close(_backlogHost, "dlg.backlog", complete, false);
        }

        void CompleteBacklogClose()
        {
            // The next tick sees this flag, runs SyncBacklog to hide the layer, and does nothing
            // else that tick.
            _backlogClosedDirty = true;
            if (_backlogPendingResume >= 0)
            {
                _requests.BacklogLine = _backlogPendingResume;
                _backlogPendingResume = -1;
            }
            // Pending reading requests are cleared, taps are suppressed and the wheel is silenced
            // for 0.18 s, so the input that closed the log does not also advance the text.
            _requests.ClearReading();
            _suppressTapAdvance = true;
            _wheelQuietUntil = Time.unscaledTime + 0.18f;
            SyncBacklog();
        }

        /// <summary>
        /// A drag in progress, or the brief window after one, blocks row clicks and voice replays.
        /// </summary>
        bool BacklogDragBlocksClick => _backlogView != null && (_backlogView.Dragging || Time.unscaledTime < _backlogView.SuppressClickUntil);

        float BacklogSpeakerGap(int i)
        {
            // Adds 12 px above a row whose speaker differs from the previous row's. The first row
            // never gets it.
            return i > 0 && _lines[i - 1].speaker != _lines[i].speaker ? 12 : 0;
        }

        float BacklogBodyTop(int i)
        {
            // Narrator rows without voice start their body 16 px down and others 50 px, plus the
            // gap. Example: a player line after an opponent line gives 12+50 = 62.
            return BacklogSpeakerGap(i) + (_lines[i].speaker == DialogueSpeaker.Narrator && string.IsNullOrEmpty(_lines[i].voiceId) ? 16 : 50);
        }

        /// <summary>
        /// Saves the scroll position as a row plus a fraction into it, so the same text can be
        /// found after rows are measured again at a new size. Example: a row starting at 300 with
        /// height 100 and a scroll of 350 gives fraction 0.5.
        /// </summary>
        void RememberBacklogPosition()
        {
            if (_backlogView == null || _backlogStarts.Count == 0) return;
            float y = Mathf.Clamp(_backlogContent.anchoredPosition.y, 0f, _backlogView.Maximum);
            _backlogAnchorRow = FindBacklogRow(y);
            _backlogAnchorFraction = (y - _backlogStarts[_backlogAnchorRow]) / Mathf.Max(1f, _backlogHeights[_backlogAnchorRow]);
            // Within 2 px of the bottom counts as "at the end", so reopening follows new lines to
            // the bottom.
            _backlogAnchorAtEnd = _backlogView.Maximum - y < 2f;
            _backlogReadIndex = _index;
            _backlogRestoreAnchor = true;
        }

        void RestoreBacklogPosition()
        {
            if (_backlogView == null) return;
            // The fallback comes from the normalized position. A saved anchor, when valid, takes
            // priority and is used once.
            float y = _backlogView.Maximum * (1f - _backlogNormalized);
            if (_backlogRestoreAnchor && _backlogAnchorRow >= 0 && _backlogAnchorRow < _backlogStarts.Count)
            {
                y = _backlogAnchorAtEnd
                    ? _backlogView.Maximum
                    : _backlogStarts[_backlogAnchorRow] + _backlogHeights[_backlogAnchorRow] * _backlogAnchorFraction;
            }
            _backlogView.MoveTo(y, true, null);
            _backlogRestoreAnchor = false;
            RenderBacklogRows();
            RefreshBacklogChrome();
        }

        void RefreshBacklogChrome()
        {
            if (_backlogView == null) return;
            float y = _backlogContent.anchoredPosition.y;
            float max = _backlogView.Maximum;
            // Each edge fade reaches nearly full over the first 18 px of hidden content beyond
            // that edge.
            if (_backlogTopFade != null) Ui.SetColorAlpha(_backlogTopFade, Mathf.Clamp01(y / 18f) * 0.98f);
            if (_backlogBottomFade != null) Ui.SetColorAlpha(_backlogBottomFade, Mathf.Clamp01((max - y) / 18f) * 0.98f);
            // The scrollbar shows only when there is more than 1 px to scroll. The "latest" button
            // shows when more than 28 px of content lies below.
            if (_backlogBar != null && _backlogBar.activeSelf != max > 1f) _backlogBar.SetActive(max > 1f);
            if (_backlogLatest != null && _backlogLatest.gameObject.activeSelf != max - y > 28f)
                _backlogLatest.gameObject.SetActive(max - y > 28f);
            if (_backlogBarFx != null) _backlogBarFx.Wake();
        }

        void SetBacklogVoiceState(BacklogRowView row, bool playing)
        {
            row.SetPlaying(playing, Time.unscaledTime);
        }

        void UpdateBacklogVoice()
        {
            // A finished voice clears the marker, so rows stop showing as playing.
            if (_backlogVoice >= 0 && !_audio.VoicePlaying) _backlogVoice = -1;
            foreach (KeyValuePair<int, BacklogRowView> pair in _backlogRows)
            {
                bool playing = pair.Key == _backlogVoice;
                // The playing row gets its state every time, which keeps its time value current.
                // Other rows are only touched when their flag changes.
                if (playing || pair.Value.playing != playing) SetBacklogVoiceState(pair.Value, playing);
                pair.Value.fx.SetState(pair.Key == _backlogSelected, playing);
            }
        }

        void StopBacklogVoice()
        {
            if (_backlogVoice >= 0) _audio.StopVoice();
            _backlogVoice = -1;
            UpdateBacklogVoice();
        }

        // ---------- 読み進めの補助表示 ----------
        bool QuietChrome => GameSettings.ReduceUiMotion || _skipMode || HoldSkip;

        public void SuspendChrome()
        {
            // Stays set until the next TickReadingChrome, so repeated calls in one frame reset the
            // controls only once.
            if (_chromeSuspended) return;
            _chromeSuspended = true;
            _controls.ResetInteraction();
        }

        internal void SetReadingUiHidden(bool hidden)
        {
            _uiHidden = hidden;
            // Hiding or showing always ends skip mode, closes the CG menu and drops queued reading
            // input, so no command from before the toggle carries over.
            _skipMode = false; ApplyModePills();
            _controls.CloseCgMenu();
            _controls.ResetInteraction();
            if (!hidden) _uiAlpha = 1f;
            _requests.ClearReading();
            TickReadingChrome(0f);
        }

        internal void TickReadingChrome(float dt)
        {
            _chromeSuspended = false;
            // The UI alpha jumps straight to its target when quiet or outside play mode. Otherwise
            // it moves over 0.12 s.
            _uiAlpha = QuietChrome || !Application.isPlaying
                ? (_uiHidden ? 0f : 1f)
                : Mathf.MoveTowards(_uiAlpha, _uiHidden ? 0f : 1f, dt / 0.12f);
            _controls.ApplyVisibility(_uiAlpha, !_uiHidden, QuietChrome, dt);
            if (QuietChrome && _nameLabel != null)
            {
                DialogueTextFx fx = _nameLabel.GetComponent<DialogueTextFx>();
                // When quiet, the name label's text effect is stepped by a fixed 0.12 on each
                // chrome tick.
                if (fx != null && fx.enabled) fx.Tick(0.12f);
            }
            ApplyWindow();
            ApplyNameplate();
            ApplyChoicesFade();
            TickAdvanceResponse();
        }

        internal void PulseAdvance(bool reveal)
        {
            // Records when and where the echo arrow starts. TickAdvanceResponse then animates it
            // from this state.
            _advanceWasReveal = reveal;
            _advanceAt = Time.unscaledTime;
            _advanceHome = AdvanceIconHome(Win);
            TickAdvanceResponse();
        }

        void TickAdvanceResponse()
        {
            if (_advanceEcho == null) return;
            // The echo fades over 0.14 s, scaled by window opacity and the flash setting, and is
            // invisible while the UI is hidden.
            float t = Mathf.Clamp01((Time.unscaledTime - _advanceAt) / 0.14f);
            float alpha = t >= 1f || _uiHidden ? 0f : (1f - t) * GameSettings.WindowOpacity * GameSettings.FlashScale;
            Ui.SetColorAlpha(_advanceEcho, alpha);
            // A next-line advance drops the echo up to 5 px. A reveal does not move it.
            Ui.SetAnchored(_advanceEcho.rectTransform, _advanceHome + Vector2.down * (QuietChrome || _advanceWasReveal ? 0f : 5f * t));
            // It starts enlarged (10% for a reveal, 18% for a next line) and shrinks back to
            // normal size.
            Ui.SetScale(_advanceEcho.rectTransform, Vector3.one * (QuietChrome ? 1f : 1f + (_advanceWasReveal ? 0.1f : 0.18f) * (1f - t)));
        }

        // ---------- 描画 ----------
        public void Draw(Transform root, Font font, Sprite background = null)
        {
            // A close still animating is finished at once, because the whole tree, log included,
            // is about to be rebuilt.
            if (_backlogClosing) _backlogSession.Lifetime.CompleteClose();
            _namePlateRt = null;
            _msgText = null;
            _windowGroup = null;
            _windowBody = null;
            _windowRt = null;
            _choicesGroup = null;
            _choiceButtonGroups.Clear();
            _nameWidthTo = 0f;
            // Clearing the layer reference makes SyncBacklog create a fresh layer under the new
            // root.
            _backlogLayer = null;
            _screenEffects.Root = _shakeRoot = root as RectTransform;
            _font = font;
            DialogueLine bgLine = ActiveBackgroundLine;
            // The current line's background loader is preferred. The sprite passed in is used only
            // when no line sets a background.
            _backdrop.Draw(root, bgLine != null ? bgLine.backgroundLoader() : background);
            _backdrop.DrawFilter(root);
            DialogueLine cgLine = VisibleCgLine;
            _cg.Build(root);
            var cgSource = DialogueCgView.Resolve(cgLine);
            if (cgLine != null && cgSource != null) _cg.Mount(cgLine, cgSource);
            else _cg.MountNone(cgLine);
            // Children are added in back-to-front order: backdrop, filter, CG, the full-screen
            // advance hotspot, standees, window, choices, pills, flash and log. The standee and
            // window groups do not block raycasts, so clicks over them reach the hotspot.
            BuildAdvanceHotspot(root);
            _portraitLayer = DialogueLayer.NewFullscreen(root, "DialoguePortraits", true);
            DialogueLayer.MakeBatch(_portraitLayer, false);
            _portraitGroup = _portraitLayer.GetComponent<CanvasGroup>();
            _portraitGroup.blocksRaycasts = false;
            // Standees are skipped only when the CG covers them and its cover is already complete.
            if (!CgHidesPortraits || _cg.PortraitEnter < 1f) DrawPortraitsInto(_portraitLayer);
            _portraitGroup.alpha = CgHidesPortraits ? 1f - _cg.PortraitEnter : 1f;
            // A blank line builds no window, which also skips the nameplate.
            if (!string.IsNullOrWhiteSpace(CurrentText)) DrawWindow(root, font);
            if (ChoicePending) DrawLineChoices(root, font);
            DrawControlPills(root, font);
            DrawFlash(root);
            // Applies the current UI alpha and chrome state straight away, so the new tree does
            // not show one frame at default values.
            TickReadingChrome(0f);
            ApplyPortraits();
            if (!_uiHidden) SyncBacklog();
        }

        public void DrawChoices(Transform root, Font font, params (string, Action)[] choices)
        {
            Transform group = BuildChoiceGroup(root);
            // Example: three choices 60 px tall with a 16 px gap give 3*60 + 2*16 = 212.
            float totalH = choices.Length * ChoiceH + (choices.Length - 1) * ChoiceGap;
            float x = (1280f - ChoiceW) * 0.5f;
            float y = ChoiceTop(totalH);
            foreach ((string label, Action action) in choices)
            {
                Ui.Shadow(group, x, y, ChoiceW, ChoiceH, 12f, 0.5f, 14f, 4f);
                Button btn = Ui.Button(group, font, label, x, y, ChoiceW, ChoiceH, () =>
                {
                    // Host-supplied actions run only after the input gate unlocks, so a held key
                    // from earlier cannot pick one instantly.
                    if (ChoicesUnlocked) action();
                });
                RegisterChoiceButton(btn);
                y += ChoiceH + ChoiceGap;
            }
            ApplyChoicesFade();
            // Keeps the open log drawn above the new choices.
            if (_backlogLayer != null && _backlogOpen) _backlogLayer.SetAsLastSibling();
        }

        /// <summary>選択肢の列の上端。本文窓と重ならない位置へ寄せる</summary>
        internal float ChoiceTop(float totalH)
        {
            float center = (720f - totalH) * 0.5f;
            // At the default reading size, or with no text window, choices are centred vertically.
            if (GameSettings.ReadingSizeIndex == 0 || string.IsNullOrWhiteSpace(CurrentText)) return center;
            WindowMetrics m = Win;
            // Otherwise they are moved 72 px clear of the window and kept between y 80 and
            // 700-totalH. Example: totalH 212 and a bottom window at Y 480 give min(254, 196) =
            // 196.
            return Mathf.Clamp(
                CgTakesStage || ForceBottomWindow ? Mathf.Min(center, m.Y - 72f - totalH) : Mathf.Max(center, m.Bottom + 72f),
                80f, 700f - totalH);
        }

        void DrawLineChoices(Transform root, Font font)
        {
            List<DialogueChoice> choices = CurrentChoices;
            if (choices == null) return;
            Transform group = BuildChoiceGroup(root);
            float totalH = choices.Count * ChoiceH + (choices.Count - 1) * ChoiceGap;
            float x = (1280f - ChoiceW) * 0.5f;
            float y = ChoiceTop(totalH);
            for (int i = 0; i < choices.Count; i++)
            {
                // Each button keeps its own copy of the index, so every callback picks its own
                // choice rather than the final loop value.
                int pick = i;
                Ui.Shadow(group, x, y, ChoiceW, ChoiceH, 12f, 0.5f, 14f, 4f);
                Button btn = Ui.Button(group, font, choices[i].label, x, y, ChoiceW, ChoiceH, () =>
                {
                    if (ChoicesUnlocked && _choiceState.Picked < 0) PickChoice(pick);
                });
                RegisterChoiceButton(btn);
                // The default click sound is turned off because PickChoice plays the choice sound
                // itself.
                btn.GetComponent<UiButtonHoverFx>().PlayClickSound = false;
                y += ChoiceH + ChoiceGap;
            }
            ApplyChoicesFade();
        }

        Transform BuildChoiceGroup(Transform root)
        {
            ClearChoiceGroup(false);
            GameObject go = new GameObject("DialogueChoices", typeof(RectTransform), typeof(CanvasGroup));
            go.transform.SetParent(root, false);
            // The group goes just above the nameplate, the window, or the standees, whichever
            // exists first, so choices draw over the text but under later siblings.
            Transform previous = _namePlateRt != null ? _namePlateRt : _windowRt != null ? _windowRt : _portraitLayer;
            PlaceAfter(go.transform, previous);
            Ui.PlaceTopLeft((RectTransform)go.transform, 0, 0, 1280, 720);
            _choicesGroup = go.GetComponent<CanvasGroup>();
            _choiceButtonGroups.Clear();
            return go.transform;
        }

        static void PlaceAfter(Transform layer, Transform previous)
        {
            // Reordering works only among siblings, so a layer under a different parent is left
            // where it is.
            if (previous != null && previous.parent == layer.parent)
                layer.SetSiblingIndex(previous.GetSiblingIndex() + 1);
        }

        void ClearChoiceGroup(bool resetFocus = true)
        {
            if (_choicesGroup != null)
            {
                GameObject go = _choicesGroup.gameObject;
                // Deactivated first so it vanishes this frame. Destroy runs during play and
                // DestroyImmediate in the editor.
                go.SetActive(false);
                if (Application.isPlaying) UnityEngine.Object.Destroy(go);
                else UnityEngine.Object.DestroyImmediate(go);
            }
            _choicesGroup = null;
            _choiceButtonGroups.Clear();
            if (resetFocus) _choiceFocus = -1;
        }

        void RegisterChoiceButton(Button btn)
        {
            if (btn == null) return;
            Ui.SetButtonEmphasis(btn, true);
            Ui.SetFontSize(btn, ChoiceFontSize);
            CanvasGroup group = btn.gameObject.GetComponent<CanvasGroup>();
            if (group == null) group = btn.gameObject.AddComponent<CanvasGroup>();
            _choiceButtonGroups.Add(group);
            // The index is fixed at registration, so hovering selects the button's position in the
            // list.
            int index = _choiceButtonGroups.Count - 1;
            btn.GetComponent<UiButtonHoverFx>().SetChoiceResponse(QuietChrome);
            btn.gameObject.AddComponent<DialogueChoiceHover>().Select = () =>
            {
                _choiceFocus = index;
                ApplyChoiceFocus();
            };
            // A focus carried over from before a redraw is applied again to the matching new
            // button.
            if (index == _choiceFocus) ApplyChoiceFocus();
        }

        void PickChoice(int pick)
        {
            // Select refuses a pick that the choice state does not accept. When quiet, the hold
            // before resolving is zero.
            if (!_choiceState.Select(pick, Time.unscaledTime, QuietChrome ? 0f : UxTuning.ChoicePickHoldSec)) return;
            _choiceFocus = pick;
            ApplyChoiceFocus();
            UiSfx.PlayOneShot(UiSfx.ChoicePick, UiSfx.DecideVol);
        }

        /// <summary>選択肢が出そろい、押しっぱなしの入力が離されるまでは受け付けない</summary>
        bool ChoicesUnlocked
        {
            get
            {
                // No choices shown yet means locked.
                if (float.IsPositiveInfinity(_choiceFadeAt)) return false;
                if (_choiceGateAt != _choiceFadeAt)
                {
                    // The gate is armed again once per new fade time. The guard covers the whole
                    // staggered reveal. Example: a 0.2 s fade, 0.05 s stagger and 4 buttons give
                    // 0.35 s, unless ChoiceGuardSec is longer.
                    _choiceGateAt = _choiceFadeAt;
                    float reveal = QuietChrome ? 0f : UxTuning.ChoiceFadeSec + Mathf.Max(0, _choiceButtonGroups.Count - 1) * UxTuning.ChoiceStaggerSec;
                    _choiceInputGate.Arm(_choiceFadeAt, Mathf.Max(UxTuning.ChoiceGuardSec, reveal), UiInput.ActivationHeld);
                }
                return _choiceInputGate.Ready(Time.unscaledTime, UiInput.ActivationHeld);
            }
        }

        internal int ChoiceButtonCount => _choiceButtonGroups.Count;

        internal Button ChoiceButtonAt(int i)
        {
            // Out-of-range indexes and destroyed groups return null, so callers only need a null
            // test.
            if (i < 0 || i >= _choiceButtonGroups.Count || _choiceButtonGroups[i] == null) return null;
            return _choiceButtonGroups[i].GetComponent<Button>();
        }

        void ApplyChoiceFocus()
        {
            for (int i = 0; i < _choiceButtonGroups.Count; i++)
            {
                Button btn = ChoiceButtonAt(i);
                if (btn != null) Ui.SetButtonFocused(btn, i == _choiceFocus);
            }
        }

        void ApplyChoicesFade()
        {
            if (_choicesGroup == null) return;
            float fadeSec = Mathf.Max(0.01f, UxTuning.ChoiceFadeSec);
            if (_choiceButtonGroups.Count == 0)
            {
                // Host-only groups with no registered buttons fade the whole group with an
                // ease-out curve.
                float t = Mathf.Clamp01((Time.unscaledTime - _choiceFadeAt) / fadeSec);
                Ui.SetAlpha(_choicesGroup, 1f - Mathf.Pow(1f - t, 2f));
                return;
            }
            bool interactable = ChoicesUnlocked && !_uiHidden && _choiceState.Picked < 0;
            // Progress of the hold after a pick, from 0 to 1 over ChoicePickHoldSec. The choices
            // not picked fade out as it grows.
            float pickT = _choiceState.Highlight >= 0
                ? Mathf.Clamp01(1f - (_choiceState.HoldUntil - Time.unscaledTime) / Mathf.Max(0.01f, UxTuning.ChoicePickHoldSec))
                : 0f;
            Ui.SetAlpha(_choicesGroup, _uiAlpha);
            _choicesGroup.blocksRaycasts = _choicesGroup.interactable = !_uiHidden;
            for (int i = 0; i < _choiceButtonGroups.Count; i++)
            {
                CanvasGroup group = _choiceButtonGroups[i];
                if (group == null) continue;
                // Each button starts its fade one stagger step after the previous one. The
                // quadratic ease-out makes t 0.5 show at 0.75 alpha.
                float t = Mathf.Clamp01((Time.unscaledTime - _choiceFadeAt - i * UxTuning.ChoiceStaggerSec) / fadeSec);
                float alpha = 1f - Mathf.Pow(1f - t, 2f);
                if (QuietChrome) alpha = 1f;
                // 選ばれなかった選択肢は消していく
                if (_choiceState.Highlight >= 0 && i != _choiceState.Highlight) alpha *= 1f - pickT;
                Ui.SetAlpha(group, alpha);
                Button btn = group.GetComponent<Button>();
                if (btn != null) btn.GetComponent<UiButtonHoverFx>().SetChoiceResponse(QuietChrome);
                // Interactable is rewritten only when it changes, which avoids redundant
                // Selectable transitions.
                if (btn != null && btn.interactable != interactable) btn.interactable = interactable;
            }
        }

        void DrawPortraitsInto(Transform layer)
        {
            ApplyLineStandee();
            // A solo line centres the opponent alone and leaves the player standee out.
            bool solo = CurrentLine != null && CurrentLine.soloCenter;
            _opp.SetSolo(solo);
            _drawnSolo = solo;
            bool showPlayer = !solo && !HidePlayerPortrait && _player.HasArt;
            // NoteShown runs before Draw, so a standee that was hidden before gets a fresh
            // entrance.
            _opp.NoteShown(_opp.HasArt);
            _player.NoteShown(showPlayer);
            if (_opp.HasArt) _opp.Draw(layer);
            if (showPlayer) _player.Draw(layer);
        }

        // ---------- CG ----------
        DialogueLine VisibleCgLine => GameSettings.CgDisplay != CgDisplayMode.Off ? ActiveCgLine : null;
        /// <summary>
        /// Only the Full and Fit display modes hide the standees and move the window to the bottom.
        /// </summary>
        bool CgHidesPortraits => ActiveCgLine != null && (GameSettings.CgDisplay == CgDisplayMode.Full || GameSettings.CgDisplay == CgDisplayMode.Fit);
        bool CgTakesStage => CgHidesPortraits;

        internal void ApplyCgDisplaySettings()
        {
            // Runs only when the CG display mode changed and no exit or scene fade is in progress.
            if (!_cg.Built || !_cg.DisplayChanged || _cg.Exiting || _sceneFading) return;
            // When the CG line's assets are not ready, nothing is rebuilt on this tick.
            if (VisibleCgLine != null && PrepareLine != null && !PrepareLine(VisibleCgLine)) return;
            _cg.Rebuild();
            ApplyCgInPlace();
            RelayoutWindow();
            RelayoutPortraits();
            ApplyPortraits();
        }

        /// <summary>CG が消える行へ進むとき、CG を退場させてから次の行を見せる</summary>
        internal bool TryBeginCgExit(int next)
        {
            // An animated CG exit happens only when leaving a CG line for a line with no CG, with
            // a picture on screen, no skip, and no scene fade on the next line.
            if (_cg.Exiting || _skipMode || next < 0 || next >= _lines.Count || !_cg.HasPicture) return false;
            DialogueLine line = _lines[next];
            if (line != null && (line.sceneFadeOut > 0f || line.sceneFadeIn > 0f)) return false;
            if (ActiveCgLineAt(_index) == null || ActiveCgLineAt(next) != null) return false;
            if (_portraitLayer != null)
            {
                // The standee layer must be visible and filled before the CG fades, or the fade
                // would show nothing behind it.
                if (!_portraitLayer.gameObject.activeSelf) _portraitLayer.gameObject.SetActive(true);
                if (_portraitLayer.childCount == 0) DrawPortraitsInto(_portraitLayer);
            }
            // Decided now, before EnterLine changes the index, because the in-place check compares
            // the current and next lines.
            _cgExitCanRefresh = CanAdvanceInPlace(next);
            _portraitExitStartAlpha = _portraitGroup != null ? _portraitGroup.alpha : 0f;
            _cg.BeginExit();
            // The line is entered with effects and audio suppressed. AnimateCgExit plays them once
            // the exit finishes.
            EnterLine(next, true, true);
            return true;
        }

        internal void AnimateCgExit(float dt)
        {
            if (!_cg.Exiting) return;
            float t = _cg.AnimateExit(dt);
            // Standee alpha climbs from its value before the exit up to 1 in step with the exit's
            // progress.
            if (_portraitGroup != null) Ui.SetAlpha(_portraitGroup, Mathf.Lerp(_portraitExitStartAlpha, 1f, t));
            if (!_cg.ExitDone) return;
            _cg.EndExit();
            PlayLineFx(false, false);
            // The next tick sees this flag and either refreshes in place or asks for a rebuild.
            _cgExitRebuild = true;
        }

        internal void AnimateCg(float dt)
        {
            if (!_cg.Animate(dt)) return;
            // During a crossfade, or when the CG does not hide standees, their alpha is left
            // alone.
            if (_portraitGroup == null || _cg.Crossfading || !CgHidesPortraits) return;
            Ui.SetAlpha(_portraitGroup, 1f - _cg.PortraitEnter);
            // Once the CG covers them fully, the standee layer is deactivated so it costs nothing
            // to draw.
            if (_cg.PortraitEnter >= 1f && _portraitLayer != null && _portraitLayer.gameObject.activeSelf)
                _portraitLayer.gameObject.SetActive(false);
        }

        void DrawFlash(Transform root)
        {
            _screenEffects.Flash = Ui.Panel(root, Color.white, 0, 0, 1280, 720, false);
            _screenEffects.Flash.gameObject.name = "DialogueFlash";
            // The flash panel starts disabled. The screen effects turn it on when a hit flash
            // plays.
            _screenEffects.Flash.enabled = false;
            AnimateFlash(0f);
        }

        /// <summary>画面全体を覆う透明ボタン。押すと次の行へ送る</summary>
        void BuildAdvanceHotspot(Transform root)
        {
            GameObject go = new GameObject("DialogueAdvance", typeof(RectTransform), typeof(Image), typeof(Button));
            go.transform.SetParent(root, false);
            Ui.PlaceTopLeft((RectTransform)go.transform, 0, 0, 1280, 720);
            Image img = go.GetComponent<Image>();
            img.color = Color.clear;
            Button btn = go.GetComponent<Button>();
            btn.targetGraphic = img;
            // Transparent and without transition. It only sets the Advance request, which the next
            // tick handles.
            btn.transition = Selectable.Transition.None;
            btn.onClick.AddListener(() => _requests.Advance = true);
        }

        internal void DrawControlPills(Transform root, Font font)
        {
            // The FF pill reports holds through the lambda, and the badge click goes to
            // OnSkipBadgeClicked.
            _controls.Draw(root, font, _requests, _skipMode, _ffHeld, held => _ffHeld = held, OnSkipBadgeClicked);
        }

        void ApplyFfPill()
        {
            _controls.ApplyFf(_ffHeld);
        }

        void ApplyModePills()
        {
            _controls.ApplyModes(_skipMode);
        }

        // ---------- 会話窓 ----------
        internal void DrawWindow(Transform root, Font font)
        {
            GameObject go = new GameObject("DialogueWindow", typeof(RectTransform), typeof(CanvasGroup));
            go.transform.SetParent(root, false);
            // Placed just above the standee layer. Blocking raycasts is off, so clicks on the
            // window still reach the advance hotspot.
            PlaceAfter(go.transform, _portraitLayer);
            _windowRt = (RectTransform)go.transform;
            Ui.PlaceTopLeft(_windowRt, 0, 0, 1280, 720);
            DialogueLayer.MakeBatch(go.transform, false);
            _windowGroup = go.GetComponent<CanvasGroup>();
            _windowGroup.blocksRaycasts = false;
            _windowMotionSettled = false;
            Transform layer = go.transform;
            WindowMetrics m = Win;
            // Called before placement, so a change in Y since the last window starts the slide
            // animation.
            NoteWindowStyle(m);

            GameObject body = new GameObject("DialogueWindowBody", typeof(RectTransform));
            body.transform.SetParent(layer, false);
            _windowBody = (RectTransform)body.transform;
            Ui.PlaceTopLeft(_windowBody, m.X, m.Y, m.W, m.H);
            DrawWindowChrome(_windowBody, m.W, m.H);
            DrawNamePlate(root, font);
            EnsureWrap();
            // Wrapping is turned off because EnsureWrap has already inserted the line breaks. Read
            // lines use a different body colour.
            _msgText = Ui.Label(_windowBody, font, DisplayText, m.PadX, m.BodyY, m.BodyW, m.BodyH, m.BodySize, _lineWasRead ? ReadBodyColor : BodyColor, TextAnchor.UpperLeft);
            _msgText.textWrappingMode = TextWrappingModes.NoWrap;
            _msgText.lineSpacing = m.LineSpacing;
            // The typewriter is the visible character limit. ShownCount raises it as _shown grows.
            _msgText.maxVisibleCharacters = ShownCount;
            _cursor = Ui.Label(_windowBody, font, "▼", m.PadX, m.BodyY, CursorBox, CursorBox, CursorFontSize, CursorIdleColor, TextAnchor.MiddleCenter);
            _cursorHome = ((RectTransform)_cursor.transform).anchoredPosition;
            _cursorPlaced = false;
            _cursorStyle = -1;
            // A second arrow used only for the advance echo. It shares the cursor's glyph and
            // size.
            _advanceEcho = Ui.Label(_windowBody, font, "▼", m.PadX, m.BodyY, CursorBox, CursorBox, CursorFontSize, CursorIdleColor, TextAnchor.MiddleCenter);
            _advanceEcho.name = "AdvanceResponse";
            ApplyWindow();
        }

        void NoteWindowStyle(WindowMetrics m)
        {
            // No change in Y, no animation. The very first placement (NaN) is recorded without
            // sliding.
            if (Mathf.Approximately(m.Y, _winPrevY)) return;
            if (!float.IsNaN(_winPrevY))
            {
                _winStyleFromY = _winPrevY;
                _winStyleT = 0f;
            }
            _winPrevY = m.Y;
        }

        void RelayoutWindow()
        {
            if (_windowBody == null) return;
            WindowMetrics m = Win;
            // Returns unless Y actually moved, so it is cheap to call on every in-place refresh.
            if (Mathf.Approximately(m.Y, _winPrevY)) return;
            NoteWindowStyle(m);
            Ui.PlaceTopLeft(_windowBody, m.X, m.Y, m.W, m.H);
            _cursorPlaced = false;
            // Narrator lines have no plate, so it is only rebuilt for named speakers.
            if (CurrentSpeaker != DialogueSpeaker.Narrator) RebuildNameplate();
        }

        void RelayoutPortraits()
        {
            // The standees are rebuilt only when a line switches solo mode on or off.
            if ((CurrentLine != null && CurrentLine.soloCenter) == _drawnSolo || _portraitLayer == null) return;
            Ui.ClearChildren(_portraitLayer, null);
            DrawPortraitsInto(_portraitLayer);
            ApplyPortraits();
        }

        void AnimateWindowStyle(float dt)
        {
            if (_winStyleT >= 1f) return;
            _winStyleT = Mathf.MoveTowards(_winStyleT, 1f, dt / Mathf.Max(0.01f, UxTuning.WindowMoveSec));
        }

        /// <summary>
        /// Cubic ease-out of the window move. At T 0.5 the ease is 0.875, so 12.5% of the slide
        /// distance remains.
        /// </summary>
        float WindowStyleEase => 1f - Mathf.Pow(1f - Mathf.Clamp01(_winStyleT), 3f);
        /// <summary>
        /// The remaining offset points in the direction the window came from, found by comparing
        /// the old Y with the current one.
        /// </summary>
        float WindowStyleSlide => (1f - WindowStyleEase) * UxTuning.WindowMovePx * (_winStyleFromY < Win.Y ? 1f : -1f);

        void ApplyWindow()
        {
            if (_windowGroup == null) return;
            bool moving = _enter < 1f || _winStyleT < 1f;
            if (moving)
            {
                _windowMotionSettled = false;
                // The window alpha is eased entrance times slide ease times UI alpha. A
                // half-finished entrance (0.5) gives 0.875 of the alpha.
                Ui.SetAlpha(_windowGroup, (1f - Mathf.Pow(1f - Mathf.Clamp01(_enter), 3f)) * WindowStyleEase * _uiAlpha);
                Ui.SetAnchored(_windowRt, new Vector2(0f, WindowStyleSlide));
            }
            else if (!_windowMotionSettled)
            {
                Ui.SetAlpha(_windowGroup, 1f);
                Ui.SetAnchored(_windowRt, Vector2.zero);
                _windowMotionSettled = true;
            }
            if (!moving) Ui.SetAlpha(_windowGroup, _uiAlpha);
            float opacity = GameSettings.WindowOpacity;
            // Fill opacity is applied only when the setting changed since the last write.
            if (_windowFillImg != null && !Mathf.Approximately(opacity, _windowFillAlpha))
            {
                Ui.SetColorAlpha(_windowFillImg, opacity);
                _windowFillAlpha = opacity;
            }
        }

        static Color BodyColor => UiTheme.DialogueBody;
        static Color ReadBodyColor => UiTheme.DialogueReadBody;

        void DrawWindowChrome(Transform win, float w, float h)
        {
            float radius = Win.Radius;
            float opacity = GameSettings.WindowOpacity;
            _windowFillAlpha = opacity;
            Ui.Shadow(win, 0f, 0f, w, h, radius, 0.2f, 10f, 3f);
            // The fill copies the theme colour but uses the window opacity setting as its alpha.
            _windowFillImg = Ui.Round(win, new Color(UiTheme.WindowFill.r, UiTheme.WindowFill.g, UiTheme.WindowFill.b, opacity), 0f, 0f, w, h, radius, false);
            Ui.RoundOutline(win, new Color(1f, 1f, 1f, 0.05f), 0f, 0f, w, h, radius, 1.2f, false);
        }

        static Color CursorIdleColor => UiTheme.DialogueCursor;
        static Color CursorCgColor => UiTheme.DialogueCgCursor;
        float AdvanceCursorBox => CuesCgAdvance ? CursorBoxCue : CursorBox;
        int AdvanceCursorFont => CuesCgAdvance ? CursorFontCue : CursorFontSize;
        Color AdvanceCursorRgb => CuesCgAdvance ? CursorCgColor : CursorIdleColor;

        /// <summary>送り矢印の置き場所。本文の最後の文字の右、入らなければ窓の右下</summary>
        Vector2 AdvanceIconHome(WindowMetrics m)
        {
            // With a window body, positions are local to it. Before one exists, the window's
            // screen position is used.
            float originX = _windowBody != null ? 0f : m.X;
            float originY = _windowBody != null ? 0f : m.Y;
            float box = AdvanceCursorBox;
            float maxX = originX + m.W - m.PadX - box;
            // Fallback spot: the bottom-right corner of the body box.
            Vector2 fallback = new Vector2(maxX, -(originY + m.BodyY + m.BodyH - box));
            if (_msgText == null) return fallback;
            // Forces TextMeshPro to rebuild its layout, so the character positions read below
            // match the current text.
            _msgText.ForceMeshUpdate(false, false);
            TMP_TextInfo info = _msgText.textInfo;
            if (info == null || info.characterCount == 0) return fallback;
            int lastChar = -1;
            // Trailing spaces and line breaks are skipped, so the arrow follows the last visible
            // glyph.
            for (int i = info.characterCount - 1; i >= 0; i--)
            {
                if (!char.IsWhiteSpace(info.characterInfo[i].character))
                {
                    lastChar = i;
                    break;
                }
            }
            if (lastChar < 0) return fallback;
            TMP_CharacterInfo ch = info.characterInfo[lastChar];
            Vector2 textPos = ((RectTransform)_msgText.transform).anchoredPosition;
            float x = textPos.x + ch.topRight.x + CursorGap;
            float y = textPos.y + (ch.ascender + ch.descender) * 0.5f;
            // If the arrow would pass the right edge, it is pinned there and moved down by the
            // line spacing.
            if (x > maxX)
            {
                x = maxX;
                y -= m.LineSpacing;
            }
            return new Vector2(x, y + box * 0.5f);
        }

        /// <summary>
        /// Plate alpha follows window opacity: 0.8 at or below 0.25, 0.98 at or above 0.95, linear
        /// in between. Opacity 0.6 gives 0.89.
        /// </summary>
        static Color NamePlateBg => new Color(UiTheme.NamePlate.r, UiTheme.NamePlate.g, UiTheme.NamePlate.b,
            Mathf.Lerp(0.8f, 0.98f, Mathf.InverseLerp(0.25f, 0.95f, GameSettings.WindowOpacity)));

        void DrawNamePlate(Transform root, Font font)
        {
            // Built once per Draw. Later calls only update its text, width and fade.
            if (_namePlateRt == null)
            {
                GameObject go = new GameObject("DialogueNameplate", typeof(RectTransform), typeof(CanvasGroup));
                go.transform.SetParent(root, false);
                PlaceAfter(go.transform, _windowRt);
                Ui.PlaceTopLeft((RectTransform)go.transform, 0, 0, 1280, 720);
                _namePlateRt = (RectTransform)go.transform;
                _namePlateGroup = go.GetComponent<CanvasGroup>();
                _namePlateGroup.blocksRaycasts = false;
                _nameFill = Ui.Round(go.transform, NamePlateBg, 0f, 0f, 132f, Win.NameH, NamePlateRadius, false);
                _nameOutline = Ui.RoundOutline(go.transform, NamePlateLine, 0f, 0f, 132f, Win.NameH, NamePlateRadius, 1.2f, false);
                _nameLabel = Ui.Label(go.transform, font, "", 0f, 0f, 132f, Win.NameH, Win.NameSize, new Color(0.922f, 0.922f, 0.922f), TextAnchor.MiddleCenter);
                _nameLabel.fontStyle = FontStyles.Bold;
            }
            bool hasText = !string.IsNullOrWhiteSpace(CurrentText);
            bool showName = CurrentSpeaker != DialogueSpeaker.Narrator && hasText;
            // A fresh plate jumps to its width and fades from zero. Otherwise it animates from
            // what is currently shown.
            bool fresh = _nameWidthTo <= 0f || !_namePlateRt.gameObject.activeSelf;
            // Dividing by the UI alpha recovers the plate's own fade value without the global UI
            // fade.
            _nameFadeFrom = fresh ? 0f : _namePlateGroup.alpha / Mathf.Max(0.001f, _uiAlpha);
            _nameFadeTo = showName ? 1f : 0f;
            _nameFadeAt = Time.unscaledTime;
            _namePlateRt.gameObject.SetActive(hasText);
            if (showName)
            {
                string name = Speaking?.Name;
                // An unknown speaker name shows the fallback placeholder string.
                if (string.IsNullOrEmpty(name)) name = "？？？";
                WindowMetrics m = Win;
                _nameLabel.fontSize = Ui.Fs(m.NameSize);
                float textW = _nameLabel.GetPreferredValues(name, float.PositiveInfinity, float.PositiveInfinity).x;
                // At least 132 px wide and at most the window width minus the inset on both sides.
                // Longer names are cut off with an ellipsis.
                float width = Mathf.Min(m.W - m.NameInsetX * 2f, Mathf.Max(132f, textW + m.NamePadX * 2f));
                _nameWidthFrom = fresh ? width : _nameFill.rectTransform.rect.width;
                _nameWidthTo = width;
                _nameResizeAt = Time.unscaledTime;
                float x = m.X + m.NameInsetX;
                float y = m.Y + m.NameY;
                Ui.PlaceTopLeft(_nameFill.rectTransform, x, y, _nameWidthFrom, m.NameH);
                Ui.PlaceTopLeft(_nameOutline.rectTransform, x, y, _nameWidthFrom, m.NameH);
                Ui.PlaceTopLeft(_nameLabel.rectTransform, x + m.NamePadX, y, width - m.NamePadX * 2f, m.NameH);
                _nameLabel.textWrappingMode = TextWrappingModes.NoWrap;
                _nameLabel.overflowMode = TextOverflowModes.Ellipsis;
                _nameLabel.fontSize = Ui.Fs(m.NameSize);
                DialogueTextFx.Set(_nameLabel, name, QuietChrome);
                Ui.SetColor(_nameFill, NamePlateBg);
            }
            _nameplateMotionSettled = false;
            ApplyNameplate();
        }

        void ApplyNameplate()
        {
            if (_namePlateGroup == null || _namePlateRt == null) return;
            // Once settled with no window slide and an unchanged UI alpha, per-frame work is
            // skipped.
            if (_nameplateMotionSettled && _winStyleT >= 1f && Mathf.Approximately(_nameLastUiAlpha, _uiAlpha)) return;
            bool instant = QuietChrome || !Application.isPlaying;
            float resizeT = instant ? 1f : Mathf.Clamp01((Time.unscaledTime - _nameResizeAt) / 0.12f);
            float fadeT = instant ? 1f : Mathf.Clamp01((Time.unscaledTime - _nameFadeAt) / 0.12f);
            float width = Mathf.Lerp(_nameWidthFrom, _nameWidthTo, 1f - Mathf.Pow(1f - resizeT, 3f));
            if (!Mathf.Approximately(_nameFill.rectTransform.rect.width, width))
                _nameFill.rectTransform.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, width);
            if (!Mathf.Approximately(_nameOutline.rectTransform.rect.width, width))
                _nameOutline.rectTransform.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, width);
            Ui.SetAlpha(_namePlateGroup, Mathf.Lerp(_nameFadeFrom, _nameFadeTo, fadeT) * WindowStyleEase * _uiAlpha);
            Ui.SetAnchored(_namePlateRt, new Vector2(0f, QuietChrome ? 0f : WindowStyleSlide));
            // A finished fade-out deactivates the plate, so the next DrawNamePlate treats it as
            // fresh.
            if (fadeT >= 1f && _nameFadeTo == 0f) _namePlateRt.gameObject.SetActive(false);
            _nameplateMotionSettled = fadeT >= 1f && resizeT >= 1f && _winStyleT >= 1f;
            _nameLastUiAlpha = _uiAlpha;
        }

        // ---------- 入力 ----------
        /// <summary>UI 非表示・ログ・CG メニューの操作。処理したら true</summary>
        bool UpdateDialogueOverlays(UiInput.PointerState pointer, float dt)
        {
            // The order decides priority: the UI-hidden state, then log toggles and closes, then
            // the CG menu, then the open log. The first branch that acts returns true and ends
            // this tick's input.
            bool toggleHide = _requests.Hide;
            _requests.Hide = false;
            if (!_backlogOpen && !_controls.CgMenuOpen && InputFrame.ToggleUi) toggleHide = true;
            if (_uiHidden)
            {
                // While hidden, any advance, cancel or confirm shows the UI again, and that input
                // is used up.
                bool show = toggleHide || _requests.Advance || InputFrame.Cancel || InputFrame.Confirm;
                _requests.ClearDialogue();
                if (show) SetReadingUiHidden(false);
                return true;
            }
            if (toggleHide)
            {
                SetReadingUiHidden(true);
                return true;
            }
            bool backlogToggle = _requests.BacklogToggle;
            _requests.BacklogToggle = false;
            if (backlogToggle)
            {
                if (_backlogOpen) CloseBacklog();
                else OpenBacklog();
                return true;
            }
            bool backlogClose = _requests.BacklogClose;
            _requests.BacklogClose = false;
            if (backlogClose && _backlogOpen)
            {
                CloseBacklog();
                return true;
            }
            bool cgMenu = _requests.CgDisplayMenu;
            _requests.CgDisplayMenu = false;
            int cgPick = _requests.CgDisplayPick;
            _requests.CgDisplayPick = -1;
            if (cgMenu)
            {
                // Opening the CG menu drops the advance queued by the same click.
                _requests.Advance = false;
                if (_controls.CgMenuOpen) _controls.CloseCgMenu();
                else _controls.OpenCgMenu();
                return true;
            }
            if (_controls.CgMenuOpen)
            {
                _requests.ClearReading();
                if (cgPick >= 0)
                {
                    SetCgDisplay(cgPick);
                    _controls.CloseCgMenu();
                    return true;
                }
                if (InputFrame.Cancel)
                {
                    _controls.CloseCgMenu();
                    return true;
                }
                if (InputFrame.CgDisplayToggle)
                    SetCgDisplay((GameSettings.CgDisplayIndex + 1) % GameSettings.CgDisplayLabels.Length);
                return true;
            }
            if (_backlogOpen)
            {
                // The log is rebuilt at once when the reading size changed while it was open.
                if (_backlogBuiltSize != GameSettings.ReadingSizeIndex) SyncBacklog();
                _requests.ClearReading();
                // Cancel, a right click, or a requested jump closes the log. The jump line stays
                // in _requests for the host.
                if (InputFrame.Cancel || pointer.RightPressed || _requests.BacklogLine >= 0)
                {
                    CloseBacklog();
                    return true;
                }
                UpdateBacklogInput(dt);
                return true;
            }
            return false;
        }

        /// <summary>ボイス再生・CG 表示切替・ホイール操作。処理したら true</summary>
        bool UpdateReadingShortcuts(UiInput.PointerState pointer, float now)
        {
            // Voice repeat and the CG display toggle are ignored while a choice is waiting.
            if (InputFrame.VoiceRepeat && !ChoicePending) _requests.VoiceRepeat = true;
            if (_requests.VoiceRepeat)
            {
                _requests.VoiceRepeat = false;
                _requests.Advance = false;
                ReplayCurrentVoice();
                return true;
            }
            if (InputFrame.CgDisplayToggle && !ChoicePending && ContinueAfterLastLine) _requests.CgDisplayToggle = true;
            if (_requests.CgDisplayToggle)
            {
                _requests.CgDisplayToggle = false;
                _requests.VoiceRepeat = false;
                _requests.Advance = false;
                SetCgDisplay((GameSettings.CgDisplayIndex + 1) % GameSettings.CgDisplayLabels.Length);
                return true;
            }
            // ホイールは連続した一回の操作を一度だけ数える
            float wheel = pointer.Wheel;
            // Any wheel movement extends the quiet window by 0.18 s. Only a movement after a quiet
            // gap counts, so one continuous scroll acts once.
            float step = now >= _wheelQuietUntil ? wheel : 0f;
            if (Mathf.Abs(wheel) > 0.01f) _wheelQuietUntil = now + 0.18f;
            // Scrolling up opens the log. Scrolling down advances, limited by the wheel gate's
            // interval.
            if (step > 0.01f)
            {
                OpenBacklog();
                return true;
            }
            if (step < -0.01f && _wheelGate.TryPass(now, UxTuning.WheelAdvanceInterval)) _requests.Advance = true;
            if (pointer.BackPressed)
            {
                OpenBacklog();
                return true;
            }
            return false;
        }

        /// <summary>次の行の素材が用意できていなければ、待ち状態にして true</summary>
        bool WaitForLine(int next, bool skip)
        {
            // False means go ahead: the index is out of range, no preparer is set, or the line is
            // ready.
            if (next < 0 || next >= _lines.Count || PrepareLine == null || PrepareLine(_lines[next])) return false;
            _waitingLine = next;
            _waitingSkip = skip;
            return true;
        }

        bool ResumePreparedLine()
        {
            // A wait started by skipping is dropped once skipping stops, so the reader is not
            // pushed forward.
            if (_waitingSkip && !_skipMode && !HoldSkip)
            {
                _waitingLine = -1;
                return false;
            }
            int line = _waitingLine;
            if (WaitForLine(line, _waitingSkip)) return false;
            bool skip = _waitingSkip;
            _waitingLine = -1;
            _requests.Advance = false;
            // Normal waits resume through AdvanceLine. Skip waits enter the line silently, fully
            // revealed.
            if (!skip) return AdvanceLine(line);
            bool inPlace = CanAdvanceInPlace(line);
            EnterLine(line, true, true);
            _shown = ShownAll;
            // When the line cannot be refreshed in place, true asks for a rebuild.
            if (!inPlace) return true;
            RefreshLineInPlace();
            return false;
        }

        internal void AnimateWhilePreparing(float dt)
        {
            TickReadingChrome(dt);
            TickDialogueVisuals(dt);
        }

        /// <summary>
        /// During a tick, the time passed to that tick is used, so tests can drive time.
        /// </summary>
        float FrameNow => _frame.HasValue ? _tickNow : Time.unscaledTime;
        DialogueInputFrame InputFrame => _frame ?? _lastFrame;

        public DialogueUpdateResult UpdateFrame()
        {
            return TickInputResult(Time.unscaledTime, Time.unscaledDeltaTime, DialogueInputFrame.Capture());
        }

        /// <summary>1 フレーム進める。作り直しが要るなら true</summary>
        public bool Update()
        {
            return UpdateFrame().RequiresRebuild;
        }

        internal bool Tick(float now, float dt, UiInput.PointerState pointer)
        {
            return TickInput(now, dt, DialogueInputFrame.Capture(pointer));
        }

        internal bool TickInput(float now, float dt, DialogueInputFrame frame)
        {
            return TickInputResult(now, dt, frame).RequiresRebuild;
        }

        internal DialogueUpdateResult TickInputResult(float now, float dt, DialogueInputFrame frame)
        {
            // The previous frame and time are restored in finally, so a nested or reentrant tick
            // cannot leave a stale frame behind.
            DialogueInputFrame? previousFrame = _frame;
            float previousNow = _tickNow;
            _tickNow = now;
            _frame = frame;
            _lastFrame = frame;
            int index = _index;
            int revision = _choiceResolutionRevision;
            try
            {
                // The result reports whether a rebuild is needed, whether the index changed,
                // whether a choice was resolved, and whether a finish was queued.
                return new DialogueUpdateResult(TickFrame(now, dt, frame.Pointer), index != _index, revision != _choiceResolutionRevision, _requests.Finish);
            }
            finally
            {
                _frame = previousFrame;
                _tickNow = previousNow;
            }
        }

        bool TickFrame(float now, float dt, UiInput.PointerState pointer)
        {
            // Chrome and log warm-up run even on ticks that return early below.
            WarmBacklogMetrics();
            TickReadingChrome(dt);
            if (_backlogClosedDirty)
            {
                _backlogClosedDirty = false;
                SyncBacklog();
                return false;
            }
            if (_backlogClosing) return false;
            if (_backlogOpen) UpdateBacklogVoice();
            // 入力が途切れた（フォーカス喪失など）ら押しっぱなし系を解除する
            if (_interruption != InputFrame.Interruption)
            {
                // Held fast-forward, touch skip and skip mode end together. The auto wait
                // restarts, and the next tap is ignored.
                _interruption = InputFrame.Interruption;
                _ffHeld = _touchSkipHeld = _skipMode = false;
                BeginAutoWait(DisplayText);
                _touchGesture = default;
                _lastTouchCount = 0;
                _suppressTapAdvance = true;
            }
            // Blocked input returns before CG settings and visual animation.
            if (InputFrame.BlockAdvance) return false;
            ApplyCgDisplaySettings();
            TickDialogueVisuals(dt);
            // During a CG exit all reading input is dropped. When it ends, an in-place refresh or
            // a rebuild follows, as decided when the exit began.
            if (_cg.Exiting || _cgExitRebuild)
            {
                _requests.ClearDialogue();
                bool rebuild = _cgExitRebuild;
                _cgExitRebuild = false;
                if (rebuild)
                {
                    if (!_cgExitCanRefresh) return true;
                    RefreshLineInPlace();
                }
                return false;
            }
            // The FF pill counts as held only while the pointer is down.
            if (_ffHeld && !pointer.Held) _ffHeld = false;
            ApplyFfPill();
            // During a scene fade, input is dropped. The tick after the fade's callback reports
            // the rebuild.
            if (_sceneFading || _sceneFadeRebuild)
            {
                _requests.ClearDialogue();
                bool rebuild = _sceneFadeRebuild;
                _sceneFadeRebuild = false;
                return rebuild;
            }
            if (UpdateTouchGestures(pointer, now)) return false;
            if (ConsumeAutoToggle()) ApplyModePills();
            if (UpdateDialogueOverlays(pointer, dt)) return false;
            if (UpdateReadingShortcuts(pointer, now)) return false;
            if (ConsumeSkipToggle()) return false;
            // Reaching this point means no overlay, shortcut or toggle used up the input.
            return UpdateReadingProgress(dt, now);
        }

        bool UpdateReadingProgress(float dt, float now)
        {
            bool advance = TakeAdvanceRequest();
            // An advance while skipping stops the skip, and a parked skip wait is cancelled with
            // it.
            if (_reading.StopSkipOnAdvance(advance))
            {
                if (_waitingSkip) _waitingLine = -1;
                ApplyModePills();
                return false;
            }
            if (_waitingLine >= 0) return ResumePreparedLine();
            bool rebuild = AdvanceTypewriter(dt);
            UpdateCursorBlink();
            // On the first tick after finishing, the choice fade clock starts and one rebuild is
            // requested.
            if (Finished && !_wasFinished)
            {
                _wasFinished = true;
                _choiceFadeAt = now;
                rebuild = true;
            }
            int revision = _choiceResolutionRevision;
            bool choiceRebuild = UpdateLineChoices(now);
            // A resolved choice counts as this tick's work even when no rebuild is needed.
            if (choiceRebuild || revision != _choiceResolutionRevision)
            {
                if (choiceRebuild) RebuildRequests++;
                return choiceRebuild;
            }
            if (UpdateChoiceNav())
            {
                RebuildRequests++;
                return true;
            }
            // The reading session decides between reveal, next line, finish or skip, using a
            // snapshot of the state.
            DialogueReadingDecision decision = _reading.Resolve(Progress, new DialogueReadingInput
            {
                Advance = advance,
                HeldSkip = HoldSkip,
                DeltaTime = dt,
                SkipInterval = UxTuning.SkipStepSec,
                HeldInterval = UxTuning.FfStepSec,
                Auto = GameSettings.DialogueAuto,
                Interrupted = _uiHidden || _backlogOpen || HoldSkip,
                ContinueAfterLastLine = ContinueAfterLastLine,
                Focused = UiInputProfile.Focused,
                Finished = Finished,
                Text = DisplayText,
                VoiceRemaining = _audio.VoiceRemaining,
                ShownAll = ShownAll,
            });
            // A skip decision takes priority over an advance decision.
            rebuild |= decision.Skip != DialogueSkipDecision.None ? ApplySkip(decision.Skip) : ApplyAdvance(decision.Advance);
            if (rebuild) RebuildRequests++;
            return rebuild;
        }

        void TickDialogueVisuals(float dt)
        {
            AnimatePortraits(dt);
            AnimateCg(dt);
            AnimateCgExit(dt);
            _backdrop.Animate(dt);
            AnimateWindowStyle(dt);
            AnimateShake(dt);
            AnimateFlash(dt);
            ApplyChoicesFade();
        }

        bool UpdateLineChoices(float now)
        {
            List<DialogueChoice> choices = CurrentChoices;
            // The choice state decides when to show the choices and when a held pick resolves.
            DialogueChoiceDecision decision = _choiceState.Tick(ChoicePending, choices?.Count ?? 0, now);
            if (decision.Action == DialogueChoiceAction.Show)
            {
                _choiceFadeAt = now;
                // With no live root, the choices cannot be drawn into the existing tree, so a
                // rebuild is requested.
                if (_shakeRoot == null || _font == null) return true;
                DrawLineChoices(_shakeRoot, _font);
                return false;
            }
            if (decision.Action != DialogueChoiceAction.Resolve) return false;
            int pick = decision.Index;
            DialogueChoice choice = choices[pick];
            OnChoicePicked?.Invoke(_index, pick);
            // Branch lines replace what follows the current line, so log measurements after it are
            // dropped.
            if (choice.lines != null && choice.lines.Count > 0) TruncateBacklogMetrics(_index + 1);
            _reading.Pick(choice);
            _choiceResolutionRevision++;
            ClearChoiceGroup(true);
            // A pending jump is left for the host to take instead of advancing here.
            if (PendingJump != null) return false;
            // On the last line, true asks for a rebuild.
            return _index >= _lines.Count - 1 || AdvanceLine(_index + 1);
        }

        /// <summary>キーやパッドでの選択肢のフォーカス移動と決定</summary>
        bool UpdateChoiceNav()
        {
            // Keyboard and pad navigation works only while choice buttons exist and the UI and log
            // are not in the way.
            bool active = _choiceButtonGroups.Count > 0 && (ChoicePending || Finished) && !_uiHidden && !_backlogOpen;
            if (!active)
            {
                _choiceFocus = -1;
                return false;
            }
            int step = InputFrame.Vertical;
            bool confirm = InputFrame.Confirm && _choiceFocus >= 0;
            // A pad confirm with nothing focused moves focus to the first choice rather than
            // picking.
            if (_choiceFocus < 0 && InputFrame.PadConfirm) step = 1;
            int digit = InputFrame.Digit;
            // Digits 1 to n activate the matching button directly, still subject to the input
            // gate.
            if (digit >= 1 && digit <= _choiceButtonGroups.Count)
            {
                Button btn = ChoiceButtonAt(digit - 1);
                if (btn != null && ChoicesUnlocked) Ui.Activate(btn);
                return false;
            }
            if (confirm)
            {
                Button btn = ChoiceButtonAt(_choiceFocus);
                if (btn != null && ChoicesUnlocked) Ui.Activate(btn);
                return false;
            }
            if (step != 0)
            {
                int count = _choiceButtonGroups.Count;
                // Focus wraps around. With 3 buttons and focus 0, stepping up gives (0-1+3)%3 = 2.
                _choiceFocus = _choiceFocus < 0 ? (step > 0 ? 0 : count - 1) : (_choiceFocus + step + count) % count;
                ApplyChoiceFocus();
            }
            return false;
        }

        /// <summary>2 本指で UI 非表示、長押しで早送り、スワイプでログ</summary>
        bool UpdateTouchGestures(UiInput.PointerState pointer, float now)
        {
            // Without touch input, a touch hold cannot stay active.
            if (!pointer.HasTouch)
            {
                _touchSkipHeld = false;
                return false;
            }
            int touches = pointer.TouchCount;
            if (touches > 0 && _lastTouchCount == 0) _suppressTapAdvance = false;
            // A second finger hides the UI, cancels the touch hold and suppresses the tap that
            // would otherwise follow.
            if (touches >= 2 && _lastTouchCount < 2 && !_backlogOpen)
            {
                _requests.Hide = true;
                _suppressTapAdvance = true;
                _touchSkipHeld = false;
            }
            _lastTouchCount = touches;
            bool pressed = touches == 1 && pointer.TouchPressed;
            float scale = Mathf.Max(0.0001f, Ui.UiScaleFactor);
            // Touch positions are divided by the UI scale into reference pixels, so swipe and
            // drift thresholds do not depend on screen size.
            Vector2 pos = pressed ? pointer.TouchPosition / scale : Vector2.zero;
            TouchGesture.Kind gesture = _touchGesture.Step(pressed, pos, now, UxTuning.TouchHoldSkipSec, UxTuning.TouchSwipeLogPx, UxTuning.TouchHoldMovePx);
            // Lifting the finger ends a touch fast-forward at once.
            if (!pressed) _touchSkipHeld = false;
            bool allowed = !_backlogOpen && !_uiHidden && !_sceneFading;
            if (gesture == TouchGesture.Kind.Hold && allowed)
            {
                _touchSkipHeld = true;
                _suppressTapAdvance = true;
            }
            else if (gesture == TouchGesture.Kind.Swipe && allowed)
            {
                _suppressTapAdvance = true;
                OpenBacklog();
                return true;
            }
            return false;
        }

        internal bool ReplayCurrentVoice()
        {
            // Replays only when the current line has a voice the audio layer accepts. The voice
            // pill pulses on success.
            bool played = CurrentLine != null && _audio.ReplayVoice(CurrentLine.voiceId, CurrentLine.voiceVolume);
            if (played) _controls.PulseVoice();
            return played;
        }

        void UpdateBacklogInput(float dt)
        {
            if (_backlogView == null || _backlogStarts.Count == 0) return;
            float delta = 0f;
            int held = InputFrame.VerticalHeld;
            // Held up or down scrolls 350 px per second. Page keys move a whole viewport.
            if (held < 0) delta -= 350f * dt;
            if (held > 0) delta += 350f * dt;
            if (InputFrame.PagePrevious) delta -= _backlogViewportH;
            if (InputFrame.PageNext) delta += _backlogViewportH;
            float max = Mathf.Max(0f, _backlogContent.rect.height - _backlogViewportH);
            if (delta != 0f) _backlogView.MoveBy(delta);
            if (InputFrame.First) _backlogView.MoveTo(0f, false, null);
            if (InputFrame.Last) _backlogView.MoveTo(max, false, null);
            bool forward = InputFrame.ArrowHorizontal > 0 || InputFrame.TabStep > 0;
            bool backward = InputFrame.ArrowHorizontal < 0 || InputFrame.TabStep < 0;
            if (forward || backward)
            {
                _backlogView.CancelFollow();
                // With no selection, row stepping starts at the first visible row. Otherwise it
                // moves one row and clamps to the log.
                SelectBacklogRow(_backlogSelected < 0 ? _backlogFirst : Mathf.Clamp(_backlogSelected + (forward ? 1 : -1), 0, _backlogStarts.Count - 1));
                // Scrolls just enough to bring the selected row into view.
                float target = BacklogScrollRect.RevealTarget(_backlogContent.anchoredPosition.y, _backlogStarts[_backlogSelected], _backlogHeights[_backlogSelected], _backlogViewportH);
                if (!Mathf.Approximately(target, _backlogContent.anchoredPosition.y)) _backlogView.MoveTo(target, false, null);
            }
            if (InputFrame.VoiceRepeat && _backlogSelected >= 0) ReplayBacklogVoice(_backlogSelected);
            if (InputFrame.Submit) ResumeBacklogSelection();
            // The normalized position is stored again, so saving and rebuilding keep the place.
            _backlogNormalized = max <= 0f ? 0f : 1f - Mathf.Clamp01(_backlogContent.anchoredPosition.y / max);
            RenderBacklogRows();
        }

        void AnimatePortraits(float dt)
        {
            // During the delay neither entrance advances, so the window and standees wait
            // together.
            if (_enterDelay > 0f)
            {
                _enterDelay -= dt;
            }
            else
            {
                _enter = Mathf.MoveTowards(_enter, 1f, dt * 3.2f);
                _portraitEnter = Mathf.MoveTowards(_portraitEnter, 1f, dt / Mathf.Max(0.05f, UxTuning.StandeeEnterSec));
            }
            _opp.SetTurned(CurrentLine != null && CurrentLine.flipped);
            bool snap = GameSettings.ReduceUiMotion || _skipMode || InputFrame.CtrlHeld || _touchSkipHeld || _ffHeld;
            bool playerMoved = _player.Animate(CurrentSpeaker == DialogueSpeaker.Player, dt, snap);
            // Any line not spoken by the player lights the opponent, narrator lines included.
            bool oppMoved = _opp.Animate(CurrentSpeaker != DialogueSpeaker.Player, dt, snap);
            _backdrop.AnimateFilter(dt, snap);
            if (CurrentSpeaker != _lastNameplateSpeaker)
            {
                _lastNameplateSpeaker = CurrentSpeaker;
                _speakerChangedAt = FrameNow;
            }
            // Standees are laid out again only while something is moving, which keeps idle frames
            // cheap.
            if (_enterDelay > 0f || _portraitEnter < 1f || playerMoved || oppMoved) ApplyPortraits();
            ApplyNameplate();
            ApplyWindow();
            ApplySkipBadge(dt);
        }

        internal void TickChromeForTests(float dt)
        {
            TickReadingChrome(dt);
            _backdrop.Animate(dt);
            AnimateWindowStyle(dt);
            ApplyNameplate();
            ApplyWindow();
            ApplySkipBadge(dt);
            UpdateCursorBlink();
        }

        /// <summary>
        /// Held skip: Ctrl, a touch hold or the held FF pill.
        /// </summary>
        bool HoldSkip => InputFrame.CtrlHeld || _touchSkipHeld || _ffHeld;
        /// <summary>
        /// Input that continues reading still counts on the last line when the host asked for
        /// click-to-finish.
        /// </summary>
        bool ContinueAfterLastLine => !Finished || ClickToFinish;

        void SetCgDisplay(int index)
        {
            // The new mode is saved and applied at once; the host is told with the mode's label.
            GameSettings.SetCgDisplayIndex(index);
            ApplyCgDisplaySettings();
            ApplyModePills();
            ApplySkipBadge(0f);
            OnCgDisplayChanged?.Invoke(GameSettings.CgDisplayLabels[GameSettings.CgDisplayIndex]);
        }

        bool AutoBadgeClickable => GameSettings.DialogueAuto && !_skipMode && !HoldSkip && !_uiHidden && !_backlogOpen && ContinueAfterLastLine;

        void QueueClickToFinishIfReady()
        {
            if (ClickToFinish && !ChoicePending) _requests.Finish = true;
        }

        void ApplySkipBadge(float dt)
        {
            bool held = HoldSkip;
            bool auto = GameSettings.DialogueAuto;
            // The badge shows for skip, held skip or auto, but not while hidden, in the log, or
            // when reading cannot continue.
            bool visible = (_skipMode || held || auto) && !_uiHidden && !_backlogOpen && ContinueAfterLastLine;
            bool voice = CurrentLine != null && !string.IsNullOrEmpty(CurrentLine.voiceId) && !_uiHidden && !_backlogOpen && !ChoicePending;
            _controls.ApplyBadge(dt, _skipMode, held, auto, visible, AutoBadgeClickable, voice);
        }

        /// <summary>自動送りの札を押すたびに待ち時間の段階を上げ、最後の段階で自動送りを止める</summary>
        void OnSkipBadgeClicked()
        {
            if (!AutoBadgeClickable) return;
            int last = GameSettings.AutoWaitScales.Length - 1;
            // Each click moves to a longer auto wait step. On the last step, the click turns auto
            // off instead.
            if (GameSettings.AutoWaitIndex < last)
            {
                float before = GameSettings.AutoWaitScale;
                GameSettings.SetAutoWaitIndex(GameSettings.AutoWaitIndex + 1);
                _controls.PulseAuto();
                // The remaining wait is scaled to the new step. Example: going from 1.0 to 1.5
                // turns 2 s left into 3 s.
                if (_autoWait > 0f && before > 0.01f)
                {
                    _autoWait *= GameSettings.AutoWaitScale / before;
                    _autoWaitTotal *= GameSettings.AutoWaitScale / before;
                }
                ApplySkipBadge(0f);
                return;
            }
            _requests.AutoToggle = true;
        }

        internal bool ConsumeAutoToggle()
        {
            bool toggle = _requests.AutoToggle;
            _requests.AutoToggle = false;
            // The keyboard toggle is ignored while a choice waits or when reading cannot continue.
            if (InputFrame.AutoToggle && !ChoicePending && ContinueAfterLastLine) toggle = true;
            if (!toggle) return false;
            bool auto = !GameSettings.DialogueAuto;
            GameSettings.SetDialogueAuto(auto);
            if (auto)
            {
                // Turning auto on ends skip mode and resets to the shortest wait step. If the text
                // is already fully shown, the wait starts at once.
                _skipMode = false;
                GameSettings.SetAutoWaitIndex(0);
                if (RevealedAll) BeginAutoWait(DisplayText);
            }
            return true;
        }

        internal void TickSkipBadgeForTests(float dt) { ApplySkipBadge(dt); }
        internal void SetUiHiddenForTests(bool hidden) { _uiHidden = hidden; }
        internal bool RevealedAllForTests => RevealedAll;
        internal bool CgSettledForTests => VisibleCgLine == null || (_cg.Built && _cg.HasPicture && !_cg.Crossfading && !_cg.Exiting && _cg.Enter >= 1f);
        internal void ApplyCgInPlaceForTests() { ApplyCgInPlace(); }

        void ApplyPortraits()
        {
            float t = Mathf.Clamp01(_portraitEnter);
            // Smoothstep easing: t 0.5 stays 0.5, t 0.25 becomes 0.15625.
            float eased = t * t * (3f - 2f * t);
            _player.Apply(eased);
            _opp.Apply(eased);
        }

        void StartShake(bool opponentSide, float amp = 1f) { _screenEffects.StartShake(opponentSide, amp); }
        void AnimateShake(float dt) { _screenEffects.AnimateShake(dt); }
        void StartFlash() { _screenEffects.StartFlash(); }
        void AnimateFlash(float dt) { _screenEffects.AnimateFlash(dt); }
        internal static float FlashAlphaAt(float t) => DialogueScreenEffects.FlashAlphaAt(t);
        internal void TickFxForTests(float dt) { AnimateShake(dt); AnimateFlash(dt); }
        internal Image FlashForTests => _screenEffects.Flash;

        void BeginAutoWait(string text)
        {
            // The auto wait is computed from the text and any voice time left.
            _advanceClock.BeginAuto(text, _audio.VoiceRemaining);
        }

        /// <summary>文字送り。最後まで見せたら自動送りの待ちを始める</summary>
        bool AdvanceTypewriter(float dt)
        {
            // Already fully revealed means nothing to do, so the clock is not touched.
            if (RevealedAll) return false;
            DialogueLine line = CurrentLine;
            // A line speed at or below 0.01 is treated as normal speed.
            float speed = line != null && line.textSpeed > 0.01f ? line.textSpeed : 1f;
            string text = DisplayText;
            bool done = _advanceClock.Reveal(text, dt, GameSettings.TextSpeedScale * speed, CharsPerSec);
            if (_msgText != null) _msgText.maxVisibleCharacters = ShownCount;
            if (!done) return false;
            BeginAutoWait(text);
            // True when the reveal finished the last line, asking for a rebuild.
            return Finished;
        }

        bool UpdateAuto(float dt, bool ignoreFocus = false)
        {
            // The auto decision pauses while hidden, in the log, or holding skip.
            DialogueAdvanceDecision decision = _reading.Auto(Progress, dt, GameSettings.DialogueAuto, _uiHidden || _backlogOpen || HoldSkip, ContinueAfterLastLine, ignoreFocus || UiInputProfile.Focused, Finished, DisplayText, _audio.VoiceRemaining);
            if (decision == DialogueAdvanceDecision.Finish)
            {
                QueueClickToFinishIfReady();
                return false;
            }
            return decision == DialogueAdvanceDecision.NextLine && AdvanceLine(_index + 1);
        }

        internal bool ShowsAdvanceCursor => RevealedAll && !ChoicePending && ContinueAfterLastLine;

        /// <summary>次の行で CG が切り替わるか（送り矢印を目立たせる）</summary>
        internal bool CuesCgAdvance
        {
            get
            {
                // There is no cue when CG display is off or on the last line.
                if (_lines == null || GameSettings.CgDisplay == CgDisplayMode.Off) return false;
                int next = _index + 1;
                if (next < 0 || next >= _lines.Count) return false;
                DialogueLine current = ActiveCgLineAt(_index);
                DialogueLine upcoming = ActiveCgLineAt(next);
                // The cue shows only when the next line changes the CG to a different source.
                if (current == upcoming) return false;
                return !DialogueCgView.SameSource(current, upcoming);
            }
        }

        internal bool TickAutoForTests(float dt) { return UpdateAuto(dt, true); }

        internal bool TickSkipForTests()
        {
            // Starts a skip with no delay, so one call steps one line.
            _skipMode = true;
            _skipTick = 0f;
            return ApplySkip(_reading.Skip(HoldSkip, 0f, UxTuning.SkipStepSec, UxTuning.FfStepSec, Finished, ShownAll));
        }

        void UpdateCursorBlink()
        {
            if (_cursor == null) return;
            bool show = ShowsAdvanceCursor;
            int style = show && CuesCgAdvance ? 1 : 0;
            if (_cursorStyle != style)
            {
                _cursorStyle = style;
                Ui.SetFontSize(_cursor, AdvanceCursorFont);
                RectTransform rt = (RectTransform)_cursor.transform;
                float box = AdvanceCursorBox;
                if (rt.sizeDelta.x != box || rt.sizeDelta.y != box) rt.sizeDelta = new Vector2(box, box);
                _cursorPlaced = false;
            }
            float opacity = GameSettings.WindowOpacity;
            // The idle arrow pulses between 55% and 100% of window opacity.
            float alpha = show ? opacity * (0.55f + 0.45f * Mathf.Abs(Mathf.Sin(FrameNow * 4.5f))) : 0f;
            // 自動送り中は残り時間に合わせて濃くなる
            if (show && GameSettings.DialogueAuto && _autoWaitTotal > 0f && !float.IsInfinity(_autoWait))
                alpha = opacity * Mathf.Lerp(0.45f, 1f, 1f - Mathf.Clamp01(_autoWait / _autoWaitTotal));
            if (show && QuietChrome) alpha = opacity;
            Color rgb = AdvanceCursorRgb;
            Ui.SetColor(_cursor, new Color(rgb.r, rgb.g, rgb.b, alpha));
            if (show)
            {
                if (!_cursorPlaced)
                {
                    // The position is worked out once per layout and kept until something resets
                    // _cursorPlaced.
                    _cursorHome = AdvanceIconHome(Win);
                    _cursorPlaced = true;
                }
                // A bounce of 0 to -4 px, turned off when quiet or in auto mode.
                float bounce = (Mathf.Sin(FrameNow * 3.2f) * 0.5f - 0.5f) * 4f;
                if (QuietChrome || GameSettings.DialogueAuto) bounce = 0f;
                Ui.SetAnchored((RectTransform)_cursor.transform, _cursorHome + new Vector2(0f, bounce));
            }
        }

        bool ConsumeSkipToggle()
        {
            bool toggle = _requests.Skip;
            _requests.Skip = false;
            if (!toggle) return false;
            _skipMode = !_skipMode;
            // Skip starts with a full step delay. Turning it off restarts the auto wait for the
            // current text.
            _skipTick = _skipMode ? UxTuning.SkipStepSec : 0f;
            if (_skipMode) GameSettings.SetDialogueAuto(false);
            else BeginAutoWait(DisplayText);
            ApplyModePills();
            return true;
        }

        bool ApplySkip(DialogueSkipDecision command)
        {
            if (command == DialogueSkipDecision.None) return false;
            // Finish and SectionEnd both queue a finish only when click-to-finish is set and no
            // choice waits.
            if (command == DialogueSkipDecision.Finish)
            {
                QueueClickToFinishIfReady();
                return false;
            }
            // Line audio stops before any skip step, so sound does not overlap the next line.
            StopLineAudio();
            if (_msgText != null) _msgText.maxVisibleCharacters = ShownCount;
            if (command == DialogueSkipDecision.Choice)
            {
                ApplyModePills();
                return false;
            }
            if (command == DialogueSkipDecision.SectionEnd)
            {
                QueueClickToFinishIfReady();
                return false;
            }
            // If the next line is not ready, the skip waits for it.
            if (WaitForLine(_index + 1, true)) return false;
            bool inPlace = CanAdvanceInPlace(_index + 1);
            EnterLine(_index + 1, true, true);
            // Skipped lines show fully revealed at once.
            _shown = ShownAll;
            if (!inPlace) return true;
            RefreshLineInPlace();
            return false;
        }

        bool TakeAdvanceRequest()
        {
            // ジェスチャー直後のタップは送りに数えない
            if (_suppressTapAdvance)
            {
                // Suppression lasts until a new advance request arrives or touch input ends, and
                // any request seen meanwhile is dropped.
                if (_requests.Advance || !InputFrame.Pointer.HasTouch) _suppressTapAdvance = false;
                _requests.Advance = false;
            }
            bool advance = _requests.Advance;
            _requests.Advance = false;
            // A keyboard or pad confirm counts as an advance even without a click.
            if (InputFrame.Confirm) advance = true;
            return advance;
        }

        bool ApplyAdvance(DialogueAdvanceDecision command)
        {
            switch (command)
            {
                case DialogueAdvanceDecision.StopSkip:
                    ApplyModePills();
                    return false;
                case DialogueAdvanceDecision.Finish:
                    _requests.Finish = true;
                    return false;
                // Reveal shows all the text and pulses the echo arrow. On the last line it can
                // request a rebuild.
                case DialogueAdvanceDecision.Reveal:
                    if (_msgText != null) _msgText.maxVisibleCharacters = ShownCount;
                    PulseAdvance(true);
                    return Finished;
                case DialogueAdvanceDecision.NextLine:
                    // A next-line advance pulses the echo arrow, then moves on.
                    PulseAdvance(false);
                    return AdvanceLine(_index + 1);
                default:
                    return false;
            }
        }

        /// <summary>
        /// A snapshot passed to the reading session for its decisions.
        /// </summary>
        DialogueProgress Progress => new DialogueProgress(Finished, ChoicePending, RevealedAll, _skipMode);

        /// <summary>表示幅と文字サイズに合わせて本文を改行し直す（変わったときだけ）</summary>
        void EnsureWrap()
        {
            WindowMetrics m = Win;
            // Wrapping is redone only when the line, body width or font size changes.
            if (_wrapIndex == _index && Mathf.Approximately(_wrapWidth, m.BodyW) && _wrapFontSize == Ui.Fs(m.BodySize)) return;
            _wrapFontSize = Ui.Fs(m.BodySize);
            _wrapText = Ui.WrapJp(_font, CurrentText, Ui.Fs(m.BodySize), m.BodyW);
            _wrapIndex = _index;
            _wrapWidth = m.BodyW;
        }

        /// <summary>次の行へ進む。画面の作り直しが要るなら true</summary>
        bool AdvanceLine(int next)
        {
            if (WaitForLine(next, false)) return false;
            DialogueLine line = next >= 0 && next < _lines.Count ? _lines[next] : null;
            // A scene fade line goes through black. The new line is entered inside the callback,
            // and the next tick rebuilds.
            if (!_sceneFading && line != null && (line.sceneFadeOut > 0f || line.sceneFadeIn > 0f))
            {
                _sceneFading = true;
                ScreenFx.FadeThroughBlack(() =>
                {
                    _sceneFading = false;
                    EnterLine(next, true, false);
                    _sceneFadeRebuild = true;
                }, Mathf.Max(0.01f, line.sceneFadeOut), Mathf.Max(0.01f, line.sceneFadeIn), null, null, null);
                return false;
            }
            // A CG exit takes over the advance and finishes it later.
            if (TryBeginCgExit(next)) return false;
            // Decided before EnterLine changes the index.
            bool inPlace = CanAdvanceInPlace(next);
            EnterLine(next, false, false);
            if (!inPlace) return true;
            RefreshLineInPlace();
            return false;
        }

        /// <summary>画面を作り直さずに次の行を表示できるか</summary>
        internal bool CanAdvanceInPlace(int next)
        {
            // In place means reusing the current tree. A missing root, a hidden UI, the log, an
            // unbuilt CG or standee layer, a background change with no image, or a newly added
            // filter each require a rebuild.
            if (_shakeRoot == null || _font == null) return false;
            if (_uiHidden || _backlogOpen) return false;
            if (next < 0 || next >= _lines.Count) return false;
            if (!_cg.Built || _portraitLayer == null) return false;
            if (ActiveBackgroundLineAt(_index) != ActiveBackgroundLineAt(next) && !_backdrop.HasImage) return false;
            if (string.IsNullOrEmpty(VisualState.Filter) && !string.IsNullOrEmpty(_timeline.States.At(_lines, next).Filter)) return false;
            return true;
        }

        void ApplyCgInPlace()
        {
            if (!_cg.Built || _portraitLayer == null) return;
            DialogueLine cgLine = VisibleCgLine;
            // The CG is remounted only when its line changes. An old picture is demoted for a
            // crossfade, or cleared when none remains.
            if (cgLine != _cg.MountedLine)
            {
                var cgSource = DialogueCgView.Resolve(cgLine);
                bool hasPicture = cgLine != null && cgSource != null;
                if (hasPicture && _cg.HasPicture) _cg.Demote();
                else _cg.Clear();
                if (hasPicture) _cg.Mount(cgLine, cgSource);
                else _cg.MountNone(cgLine);
            }
            // Standees show when the CG does not hide them, or while its cover is still fading in
            // without a crossfade.
            bool showPortraits = !CgHidesPortraits || (_cg.PortraitEnter < 1f && !_cg.Crossfading);
            if (_portraitLayer.gameObject.activeSelf != showPortraits) _portraitLayer.gameObject.SetActive(showPortraits);
            if (showPortraits && _portraitLayer.childCount == 0)
            {
                DrawPortraitsInto(_portraitLayer);
                ApplyPortraits();
            }
            Ui.SetAlpha(_portraitGroup, CgHidesPortraits ? 1f - _cg.PortraitEnter : 1f);
        }

        /// <summary>画面を作り直さずに、いまの行の本文・立ち絵・名札を更新する</summary>
        void RefreshLineInPlace()
        {
            bool hasText = !string.IsNullOrWhiteSpace(CurrentText);
            bool windowWasShown = _windowGroup != null && _windowGroup.gameObject.activeSelf;
            // A window is built on demand when a blank line is followed by one with text.
            if (_msgText == null && _shakeRoot != null && !string.IsNullOrWhiteSpace(CurrentText)) DrawWindow(_shakeRoot, _font);
            if (_windowGroup != null) _windowGroup.gameObject.SetActive(hasText);
            ApplyCgInPlace();
            if (_msgText != null)
            {
                EnsureWrap();
                _msgText.text = DisplayText;
                _msgText.color = _lineWasRead ? ReadBodyColor : BodyColor;
                _msgText.maxVisibleCharacters = ShownCount;
            }
            if (_cursor != null)
            {
                // The arrow is hidden until UpdateCursorBlink places it for the new text.
                Color c = _cursor.color;
                c.a = 0f;
                _cursor.color = c;
            }
            _cursorPlaced = false;
            _cursorStyle = -1;
            ApplyModePills();
            RelayoutWindow();
            ApplyBackdropInPlace();
            RelayoutPortraits();
            bool speakerChanged = CurrentSpeaker != _lastNameplateSpeaker;
            if (speakerChanged)
            {
                _lastNameplateSpeaker = CurrentSpeaker;
                _speakerChangedAt = FrameNow;
            }
            _opp.SetTurned(CurrentLine != null && CurrentLine.flipped);
            bool snap = GameSettings.ReduceUiMotion || _skipMode || InputFrame.CtrlHeld || _touchSkipHeld || _ffHeld;
            // A zero time step updates lighting and facing targets for the new speaker without
            // moving time forward.
            _player.Animate(CurrentSpeaker == DialogueSpeaker.Player, 0f, snap);
            _opp.Animate(CurrentSpeaker != DialogueSpeaker.Player, 0f, snap);
            ApplyPortraits();
            // The plate is rebuilt on a speaker change or when the window appears or disappears.
            if (_windowGroup != null && (speakerChanged || hasText != windowWasShown)) RebuildNameplate();
            ApplyNameplate();
        }

        void RebuildNameplate()
        {
            if (_shakeRoot != null && _font != null) DrawNamePlate(_shakeRoot, _font);
        }

        int ShownCount
        {
            get
            {
                string text = DisplayText;
                // The count is clamped to the text length, so ShownAll maps to the whole line.
                return text != null ? Mathf.Clamp((int)_shown, 0, text.Length) : 0;
            }
        }

        public void StopLineAudio()
        {
            _audio.Stop();
        }

        void ApplyBackdropInPlace()
        {
            // An in-place background change is only possible when a backdrop image already exists.
            if (!_backdrop.HasImage) return;
            DialogueLine bgLine = ActiveBackgroundLine;
            _backdrop.ApplyInPlace(bgLine != null && bgLine.backgroundLoader != null ? bgLine.backgroundLoader() : null);
        }

        void ResetSession()
        {
            // Clears every session flag, cache and UI reference, so state from a previous
            // conversation does not leak. Draw must run afterwards to build UI again.
            _waitingLine = -1;
            _requests.Reset();
            _reading.Reset();
            _lastFrame = default;
            _uiAlpha = 1f;
            _advanceAt = -999f;
            _advanceEcho = null;
            _chromeSuspended = false;
            _lineWasRead = false;
            _choiceFocus = -1;
            _enterDelay = 0f;
            _interruption = UiInputProfile.Interruption;
            _wheelGate = default;
            _touchGesture = default;
            _wheelQuietUntil = 0f;
            _touchSkipHeld = _suppressTapAdvance = false;
            _lastTouchCount = 0;
            _backlogMetrics.Reset();
            _backlogSession.Reset();
            _backlogVoice = -1;
            _backlogBuiltCount = -1;
            _enter = _portraitEnter = 0f;
            _cg.Reset();
            _cgExitRebuild = false;
            _portraitExitStartAlpha = 0f;
            _backdrop.Reset();
            _portraitLayer = null;
            _portraitGroup = null;
            _uiHidden = false;
            _wasFinished = false;
            _choiceFadeAt = _choiceGateAt = float.PositiveInfinity;
            _choicesGroup = null;
            _choiceState.Reset();
            _shakeRoot = null;
            _screenEffects.Reset();
            _sceneFading = false;
            _sceneFadeRebuild = false;
            _lastNameplateSpeaker = (DialogueSpeaker)(-1); _speakerChangedAt = -10f;
            _namePlateRt = null; _namePlateGroup = null;
            _windowGroup = null; _windowRt = null; _windowBody = null;
            _winStyleT = 1f; _winPrevY = float.NaN; _windowMotionSettled = _nameplateMotionSettled = false;
            _wrapIndex = -1; _wrapText = null; _wrapWidth = -1f;
            HidePlayerPortrait = false;
            ForceBottomWindow = false;
            ClickToFinish = false;
            _ffHeld = false;
            _controls.Reset();
            _windowBody = null;
            RebuildRequests = 0;
        }

        /// <summary>会話を始める。演出付きセリフの台帳は省略ができる（素のセリフの列だけ渡す）</summary>
        public void Begin(MonoBehaviour host,
            string playerName, Sprite playerPortrait, PortraitFacing playerFacing, Sprite[] playerFrames,
            string oppName, Sprite oppPortrait, PortraitFacing oppFacing, Sprite[] oppFrames,
            List<DialogueLine> lines,
            float oppOffsetX = 0f, float oppOffsetY = 0f, float oppScale = 1f,
            float sceneScale = 1f, float sceneOffsetY = 0f,
            float playerOffsetX = 0f, float playerOffsetY = 0f, float playerScale = 1f)
        {
            // A bound timeline is used as is, and the lines argument is then ignored. Without one,
            // a copy of the lines is taken.
            GameSettings.Load();
            if (_pendingPlayback != null)
            {
                _reading.Bind(_pendingPlayback);
                _pendingPlayback = null;
            }
            else
            {
                _reading.Bind(new DialogueTimeline());
                _lines = lines != null ? new List<DialogueLine>(lines) : new List<DialogueLine>();
            }
            ResetSession();
            // Each standee starts lit or dimmed according to who speaks first.
            _player.Begin(playerName, playerPortrait, playerFacing, CurrentSpeakerAt(0) == DialogueSpeaker.Player, playerFrames,
                playerScale * sceneScale, playerOffsetX, playerOffsetY + sceneOffsetY);
            _opp.Begin(oppName, oppPortrait, oppFacing, CurrentSpeakerAt(0) != DialogueSpeaker.Player, oppFrames,
                oppScale * sceneScale, oppOffsetX, oppOffsetY + sceneOffsetY);
            _host = host;
            _audio.Ensure(host);
            _audio.Warm(host, _lines);
            _audio.WarmVoice(host, _lines);

            // Enters the starting line with its effects and audio.
            EnterLine(_index);
        }

        /// <summary>画面を保ったまま、追加の台詞を続ける。追加したら true</summary>
        public bool ContinueWith(List<DialogueLine> lines, out bool needsRebuild)
        {
            needsRebuild = false;
            // A null or empty list adds nothing and returns false.
            if (lines == null || lines.Count == 0) return false;
            bool empty = _lines.Count == 0;
            _timeline.Continue(lines);
            return PresentContinuation(empty ? -1 : _index, out needsRebuild);
        }

        internal bool PresentContinuation(int previousIndex, out bool needsRebuild)
        {
            needsRebuild = false;
            bool empty = previousIndex < 0;
            // After a continuation, reading resumes after the previous line, or at 0 if the list
            // was empty.
            _index = empty ? 0 : previousIndex;
            TruncateBacklogMetrics(empty ? 0 : _index + 1);
            _wasFinished = false;
            _requests.Finish = false;
            _choiceFadeAt = _choiceGateAt = float.PositiveInfinity;
            _audio.Warm(_host, _lines);
            _audio.WarmVoice(_host, _lines);

            int next = empty ? 0 : _index + 1;
            ClearChoiceGroup();
            // A wait or a CG exit still counts as presenting the continuation.
            if (WaitForLine(next, _skipMode)) return true;
            if (!empty && TryBeginCgExit(next)) return true;
            bool inPlace = !empty && CanAdvanceInPlace(next);
            // In skip mode the new line enters silently.
            EnterLine(next, _skipMode, _skipMode);
            if (inPlace) RefreshLineInPlace();
            else needsRebuild = true;
            return true;
        }


        DialogueSpeaker CurrentSpeakerAt(int index)
        {
            // Out-of-range or null lines count as opponent lines.
            return index < _lines.Count && _lines[index] != null ? _lines[index].speaker : DialogueSpeaker.Opponent;
        }

        void EnterLine(int index, bool suppressVisualFx = false, bool suppressAudio = false)
        {
            _reading.EnterLine(index);
            // The read state comes from the host callback and decides both the colour and whether
            // skip mode may pass the line.
            _reading.LineRead = _lineWasRead = IsLineRead?.Invoke(CurrentLine) == true;
            PlayLineFx(suppressVisualFx, suppressAudio);
            OnLineEntered?.Invoke(_index, CurrentLine);
            ApplyLineStandee();
            ApplyLineEnter(suppressVisualFx);
            ApplyLineFilter(suppressVisualFx);
        }

        void ApplyLineStandee()
        {
            DialogueLine standee = VisualState.Standee;
            if (standee == null) return;
            ResolveStandee?.Invoke(standee);
            _opp.SetSprite(standee.lineStandee, standee.lineStandeeFrames);
        }

        void ApplyLineEnter(bool suppressVisualFx)
        {
            DialogueLine cur = CurrentLine;
            if (cur == null || !cur.HasEnter) return;
            // Skipping, suppression or reduced motion makes the entrance instant, with no delay.
            bool snap = suppressVisualFx || _skipMode || GameSettings.ReduceUiMotion;
            float wait = snap ? 0f : Mathf.Max(0f, cur.enterDelay);
            float sec = cur.enterSec;
            // An empty target means the opponent. "me" and "both" also animate the player.
            string who = string.IsNullOrEmpty(cur.enterWho) ? "opp" : cur.enterWho;
            if (who == "me" || who == "both") _player.StartEnter(cur.enter, cur.enterFrom, wait, sec, snap);
            if (who == "opp" || who == "both") _opp.StartEnter(cur.enter, cur.enterFrom, wait, sec, snap);
        }

        void ApplyLineFilter(bool snap)
        {
            _backdrop.SetFilter(VisualState.Filter, snap);
        }

        void PlayLineFx(bool suppressVisualFx = false, bool suppressAudio = false)
        {
            DialogueLine cur = CurrentLine;
            if (cur == null) return;
            if (!suppressVisualFx)
            {
                // Shakes and hits go to the screen effects. Any other effect is sent to the
                // speaker, where only lunges act.
                switch (cur.fx)
                {
                    case DialogueFx.ShakePlayer: StartShake(false); break;
                    case DialogueFx.LightShakePlayer: StartShake(false, 0.35f); break;
                    case DialogueFx.ShakeOpponent: StartShake(true); break;
                    case DialogueFx.HitOpponent: StartShake(true); StartFlash(); break;
                    default:
                        {
                            Portrait speaker = Speaking;
                            if (speaker != null) speaker.Kick(cur.fx);
                            break;
                        }
                }
            }
            // Suppressed audio also stops sound still playing from the previous line.
            if (suppressAudio)
            {
                StopLineAudio();
            }
            else
            {
                switch (cur.se)     // 台本指定の演出音
                {
                    case DialogueSe.Impact: _audio.PlayAccent(UiSfx.Impact, 0.50f); break;
                    case DialogueSe.Sting: _audio.PlayAccent(UiSfx.Sting, 0.34f); break;
                    case DialogueSe.Open: _audio.PlayAccent(UiSfx.Open, 0.28f); break;
                }
                _audio.PlayLine(cur.seId, cur.seVolume);
                _audio.PlayVoice(cur.voiceId, cur.voiceVolume);
                // Mystic plays through the scene channel after the voice starts.
                if (cur.se == DialogueSe.Mystic) _audio.PlayScene(UiSfx.Mystic, 0.55f);
            }
        }
    }
}
