/*
 * Drives the title logo's entrance from the ModalFx clock for its key rather than from a timer of
 * its own. Each frame, Apply maps elapsed time to a hold phase (0 to 0.45 s) and an entrance phase
 * p (0 to 1 over 0.8 s). From these it sets the group alpha, the logo's scale and offset, the
 * flash, glow and streak alphas, and the streak's scale. Once 1.25 s have passed, Settle fixes the
 * final pose and disables the component, so Update stops running.
 */
using UnityEngine;
using UnityEngine.UI;
using QuareTor.UI;

namespace Pocket
{
    /// <summary>
    /// タイトルロゴの入場FX。待機の後、縮小状態から拡大しつつ上から降りてフェードインし、
    /// 加算合成の閃光・内光・横一筆の光跡で決め顔を作る。完了後は静止して更新を止める。
    /// </summary>
    public sealed class TitleLogoFx : MonoBehaviour
    {
        const float HoldSec = 0.45f;
        const float InSec = 0.8f;
        public const float TotalSec = HoldSec + InSec;
        const float StartScale = 0.18f;
        const float RisePx = 30f;
        /// <summary>
        /// Alpha reaches 1 at p = 0.35, which is 0.28 s into the entrance; the flash and the sound
        /// both start from that point.
        /// </summary>
        const float FadeInRatio = 0.35f;    // 入場の35%までに現れる
        const float FlashA = 1f;
        const float GlowCharge = 0.18f;     // 待機中に湧く量
        const float GlowPeak = 0.55f;       // 閃光の山での上乗せ
        const float GlowRest = 0.12f;       // 立ち上がり後の常時
        /// <summary>
        /// The streak runs from p 0.4 until p 0.95.
        /// </summary>
        const float StreakAt = 0.4f;        // 光跡の開始位相
        const float StreakSpan = 0.55f;     // 光跡の伸長＋退き
        const float StreakA = 0.95f;
        const float StreakFromX = 0.16f;
        /// <summary>
        /// Over the streak's run its vertical scale shrinks from 2 to 0.3 while its width grows
        /// from 0.16 to full.
        /// </summary>
        const float StreakFromY = 2f;
        const float StreakToY = 0.3f;

        CanvasGroup _group;
        RectTransform _rt;
        Image[] _flashes;
        Image _glow;
        RectTransform _streakRt;
        Image _streak;
        string _key;
        Vector2 _home;
        bool _rang;  // SEは1回だけ鳴らす

        /// <summary>
        /// ロゴの GameObject へFXを付け、現在の時計で即座に1回描く。
        /// </summary>
        public static void Attach(GameObject go, CanvasGroup group, Image[] flashes, Image glow,
            Image streak, string key)
        {
            var fx = go.AddComponent<TitleLogoFx>();
            fx._group = group;
            fx._rt = (RectTransform)go.transform;
            fx._flashes = flashes;
            fx._glow = glow;
            fx._streak = streak;
            fx._streakRt = streak != null ? (RectTransform)streak.transform : null;
            fx._key = key;
            // _home is the resting position that Apply offsets from, so Attach must run after the
            // logo has been placed.
            fx._home = fx._rt.anchoredPosition;
            fx.Apply();
        }

        void Update() => Apply();

        /// <summary>
        /// 1.25秒=完了。最終状態へ置いて継続ポーリングを止める。
        /// </summary>
        void Settle()
        {
            // Disabling the component stops Update. Setting _rang keeps any later Apply from
            // playing the sound.
            enabled = false;
            _rang = true;
            _group.alpha = 1f;
            _rt.localScale = Vector3.one;
            _rt.anchoredPosition = _home;
            if (_glow != null)
            {
                var gc = _glow.color;
                gc.a = GlowRest;
                _glow.color = gc;
            }
            if (_flashes != null)
                foreach (var f in _flashes)
                    if (f != null) f.gameObject.SetActive(false);
            if (_streak != null) _streak.gameObject.SetActive(false);
        }

        void Apply()
        {
            // There is nothing to drive until Attach has assigned the references.
            if (_group == null || _rt == null) return;
            float clock = ModalFx.Elapsed(_key);
            if (clock >= TotalSec) { Settle(); return; }
            float hold = Mathf.Clamp01(clock / HoldSec);
            // p stays 0 through the hold, then e eases out. For example, at clock 0.85, p = 0.5
            // and e = 0.875, which gives scale 1.0225 and a 3.75 px upward offset.
            float p = Mathf.Clamp01((clock - HoldSec) / InSec);
            float e = 1f - Mathf.Pow(1f - p, 3f);  // ease-out cubic
            _group.alpha = Mathf.Clamp01(p / FadeInRatio);
            _rt.localScale = Vector3.one * (1f + (1f - e) * StartScale);
            _rt.anchoredPosition = _home + new Vector2(0f, (1f - e) * RisePx);
            // The flash spans p 0.35 to 1.0 and peaks at p 0.675.
            float flashAmt = Mathf.Sin(Mathf.Clamp01((p - FadeInRatio) / 0.65f) * Mathf.PI);  // 0→山→0
            if (!_rang && p > FadeInRatio)
            {
                _rang = true;
                UiSfx.PlayOneShot(UiSfx.Shine, UiSfx.ShineVol);
            }

            if (_flashes != null)
                foreach (var f in _flashes)
                    if (f != null)
                    {
                        var fc = f.color;
                        // The flash, the glow peak and the streak are scaled by
                        // GameSettings.FlashScale; the base glow term e × GlowRest is not.
                        fc.a = flashAmt * FlashA * GameSettings.FlashScale;
                        f.color = fc;
                    }
            if (_glow != null)
            {
                var gc = _glow.color;
                // During the hold the glow charges as hold² × 0.18. Afterwards, the
                // flash-plus-rest term takes over whenever it is larger.
                gc.a = Mathf.Max(hold * hold * GlowCharge,
                    flashAmt * GlowPeak * GameSettings.FlashScale + e * GlowRest);
                _glow.color = gc;
            }

            if (_streak == null || _streakRt == null) return;
            float st = Mathf.Clamp01((p - StreakAt) / StreakSpan);
            float se = 1f - Mathf.Pow(1f - st, 3f);
            // Streak alpha is highest right at p 0.4 and falls as (1 − st)², reaching 0 at p 0.95.
            var sc = _streak.color;
            // 立って静止しないで即座に退く
            sc.a = p < StreakAt ? 0f
                : (1f - st) * (1f - st) * StreakA * GameSettings.FlashScale;
            _streak.color = sc;
            _streakRt.localScale = new Vector3(StreakFromX + (1f - StreakFromX) * se,
                StreakFromY + (StreakToY - StreakFromY) * se, 1f);
        }
    }
}
