using QuareTor.Data;
using UnityEngine;
using UnityEngine.UI;
namespace QuareTor.UI
{
    /// <summary>
    /// イベント絵 (CG) の層。出現のフェード、CG から CG への重ね替え、CG が消える行の前の退場を持つ。
    /// A picture is a holder with a CanvasGroup: the image over a black stage (Full and Fit both
    /// take the stage); a blank CG line is the black stage alone.
    /// </summary>
    internal sealed class DialogueCgView
    {
        const float EnterSec = 0.45f;
        const float ExitSec = 0.4f;

        private Transform _layer;
        private CanvasGroup _cur, _prev;
        private CgDisplayMode _builtMode;
        private float _exitT;

        internal Graphic Image { get; private set; }
        internal Graphic PrevImage { get; private set; }
        internal DialogueLine MountedLine { get; private set; }
        internal bool HasPicture { get; private set; }
        internal bool Crossfading { get; private set; }
        internal bool Exiting { get; private set; }
        internal float Enter { get; private set; } = 1f;
        internal bool Built => _layer != null;
        internal bool DisplayChanged => _builtMode != GameSettings.CgDisplay;
        internal bool ExitDone => _exitT >= 1f;
        /// <summary>How far a CG has come in over the standees: 1 through a crossfade, 0 with none.</summary>
        internal float PortraitEnter => MountedLine == null ? 0f : Crossfading ? 1f : Enter;

        /// <summary>The line's picture: its bound sprite, else what its loader gives; null for none.</summary>
        internal static Sprite Resolve(DialogueLine line)
        {
            if (line == null) return null;
            if (line.cg != null) return line.cg;
            return line.cgLoader != null ? line.cgLoader() : null;
        }

        internal static bool SameSource(DialogueLine a, DialogueLine b)
        {
            if (a == b) return true;
            if (a == null || b == null) return false;
            return a.blankCg == b.blankCg && a.cg == b.cg && a.cgResourcePath == b.cgResourcePath;
        }

        /// <summary>New empty layer; the line mounted before keeps its fade so a redraw does not restart it.</summary>
        internal void Build(Transform root)
        {
            _layer = DialogueLayer.NewFullscreen(root, "DialogueCg", false);
            _cur = _prev = null;
            Image = PrevImage = null;
            Crossfading = false;
            _builtMode = GameSettings.CgDisplay;
        }

        internal void Mount(DialogueLine line, Sprite sprite)
        {
            Begin(line);
            HasPicture = true;
            _cur = NewPicture(sprite);
            Apply();
        }

        /// <summary>No picture: a blank CG line shows the black stage, a null line nothing.</summary>
        internal void MountNone(DialogueLine line)
        {
            Begin(line);
            HasPicture = false;
            if (line != null) _cur = NewPicture(null);
            Apply();
        }

        void Begin(DialogueLine line)
        {
            if (line != MountedLine) Enter = line == null || GameSettings.ReduceUiMotion ? 1f : 0f;
            MountedLine = line;
            Kill(_cur);
            _cur = null;
            Image = null;
        }

        CanvasGroup NewPicture(Sprite sprite)
        {
            var go = new GameObject("CgPicture", typeof(RectTransform), typeof(CanvasGroup));
            go.transform.SetParent(_layer, false);
            Ui.PlaceTopLeft((RectTransform)go.transform, 0f, 0f, 1280f, 720f);
            var group = go.GetComponent<CanvasGroup>();
            group.blocksRaycasts = false;
            // The black stage under the picture; alone it is the blank CG.
            Image = Ui.Panel(go.transform, Color.black, 0f, 0f, 1280f, 720f, false);
            if (sprite == null) return group;
            CgDisplayMode mode = GameSettings.CgDisplay;
            // Full covers the screen, Fit shows the whole picture.
            float sw = Mathf.Max(1f, sprite.rect.width), sh = Mathf.Max(1f, sprite.rect.height);
            float scale = mode == CgDisplayMode.Full ? Mathf.Max(1280f / sw, 720f / sh) : Mathf.Min(1280f / sw, 720f / sh);
            float w = sw * scale, h = sh * scale;
            Image img = Ui.Panel(go.transform, Color.white, (1280f - w) * 0.5f, (720f - h) * 0.5f, w, h, false);
            img.sprite = sprite;
            ImageCacheBudget.KeepAlive(img.gameObject, sprite);
            Image = img;
            return group;
        }

        /// <summary>The display setting changed: the mounted picture is laid out again, keeping its fade.</summary>
        internal void Rebuild()
        {
            _builtMode = GameSettings.CgDisplay;
            Kill(_prev);
            _prev = null;
            PrevImage = null;
            Crossfading = false;
            if (MountedLine == null) return;
            Kill(_cur);
            _cur = NewPicture(HasPicture ? Resolve(MountedLine) : null);
            Apply();
        }

        /// <summary>The current picture stays under the next one until that has faded in.</summary>
        internal void Demote()
        {
            Kill(_prev);
            _prev = _cur;
            PrevImage = Image;
            _cur = null;
            Image = null;
            Crossfading = _prev != null;
        }

        internal void Clear()
        {
            Kill(_cur);
            Kill(_prev);
            _cur = _prev = null;
            Image = PrevImage = null;
            MountedLine = null;
            HasPicture = Crossfading = false;
        }

        /// <summary>Steps the fade-in; true while it changed something.</summary>
        internal bool Animate(float dt)
        {
            if (Exiting || Enter >= 1f) return false;
            Enter = GameSettings.ReduceUiMotion ? 1f : Mathf.MoveTowards(Enter, 1f, dt / EnterSec);
            if (Enter >= 1f)
            {
                Kill(_prev);
                _prev = null;
                PrevImage = null;
                Crossfading = false;
            }
            Apply();
            return true;
        }

        internal void BeginExit()
        {
            Exiting = true;
            _exitT = 0f;
        }

        /// <summary>Fades the picture out; returns how far the exit is, 0..1.</summary>
        internal float AnimateExit(float dt)
        {
            _exitT = GameSettings.ReduceUiMotion ? 1f : Mathf.MoveTowards(_exitT, 1f, dt / ExitSec);
            float alpha = 1f - Easing.EaseInOutCubic(_exitT);
            if (_cur != null) _cur.alpha = Mathf.Min(_cur.alpha, alpha);
            if (_prev != null) _prev.alpha = Mathf.Min(_prev.alpha, alpha);
            return _exitT;
        }

        internal void EndExit()
        {
            Exiting = false;
            Clear();
        }

        void Apply()
        {
            if (_cur != null) _cur.alpha = Easing.EaseInOutCubic(Enter);
        }

        static void Kill(CanvasGroup group)
        {
            if (group == null) return;
            if (Application.isPlaying) Object.Destroy(group.gameObject);
            else Object.DestroyImmediate(group.gameObject);
        }

        internal void Reset()
        {
            Clear();
            _layer = null;
            Exiting = false;
            _exitT = 0f;
            Enter = 1f;
        }
    }
}
