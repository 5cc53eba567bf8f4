// Stand-in for Unity's screen and EventSystem, written for the host contract: ScreenReader reads the texts a player
// would see and clicks buttons as a pointer; PointerInput delivers the pointer events (hover, press, click, wheel)
// before the frame's Updates, as Unity's input module does.
using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public static class ScreenReader
    {
        // Every visible text in draw order, one a line; a button's label as [label], or (label) when it cannot be clicked;
        // a visible button that shows no label by its object name, the same way.
        public static List<string> Look()
        {
            var lines = new List<string>();
            var labels = new Dictionary<TMP_Text, Button>();
            var order = PointerInput.DrawOrder();
            var targets = PointerInput.Targets(order);
            foreach (var go in order)
            {
                var b = go.GetComponent<Button>();
                if (b != null && LabelOf(b) is TMP_Text l) labels[l] = b;
                else if (b != null && b.targetGraphic != null && Visible(b.targetGraphic, b.targetGraphic.color.a, b.targetGraphic.rectTransform))
                    lines.Add(PointerInput.Clickable(b, targets, out _) ? "[" + go.name + "]" : "(" + go.name + ")");
                foreach (var t in go.GetComponents<TMP_Text>())
                {
                    string s = Shown(t);
                    if (s == null) continue;
                    lines.Add(!labels.TryGetValue(t, out var owner) ? s : PointerInput.Clickable(owner, targets, out _) ? "[" + s + "]" : "(" + s + ")");
                }
            }
            return lines;
        }

        // Clicks the first button in draw order whose shown label or name contains text and that can be clicked: the
        // pointer goes to a point of it where it would take the press (its centre first), button 0 is down for one
        // frame (events delivered before that frame's Updates), then released the frame after.
        public static bool Click(string text)
        {
            var order = PointerInput.DrawOrder();
            var targets = PointerInput.Targets(order);
            foreach (var go in order)
            {
                var b = go.GetComponent<Button>();
                if (b == null) continue;
                var l = LabelOf(b);
                string s = l != null ? Shown(l) : null;
                if (!go.name.Contains(text, StringComparison.Ordinal) && (s == null || !s.Contains(text, StringComparison.Ordinal))) continue;
                if (!PointerInput.Clickable(b, targets, out Vector2 point)) continue;
                Input.SetMousePosition(point);
                Input.SetMouseButton(0, true);
                PointerInput.Hook();
                PointerInput.s_Click = true;
                PlayerHost.Frame();
                Input.SetMouseButton(0, false);
                return true;
            }
            return false;
        }

        // A button's label: the first text shown on it (a map tile's empty caption gives way to its name plate).
        static TMP_Text LabelOf(Button b) => b.GetComponentsInChildren<TMP_Text>().FirstOrDefault(t => Shown(t) != null);

        // The text as drawn (tags removed, up to maxVisibleCharacters, lines joined by " / "), or null when not visible.
        static string Shown(TMP_Text t)
        {
            if (!Visible(t, t.color.a, t.rectTransform)) return null;
            string s = t.Parsed(t.text);
            if (t.maxVisibleCharacters < s.Length) s = s.Substring(0, Math.Max(0, t.maxVisibleCharacters));
            s = string.Join(" / ", s.Split('\n').Select(x => x.Trim()).Where(x => x.Length > 0));
            return s.Length > 0 ? s : null;
        }

        // Active and enabled, its alpha times every CanvasGroup's above 0.01, on the screen, under enabled canvases only.
        static bool Visible(Behaviour c, float alpha, RectTransform rt)
        {
            if (!c.isActiveAndEnabled || PointerInput.Alpha(c.transform) * alpha <= 0.01f || PointerInput.Clipped(rt)) return false;
            bool canvas = false;
            foreach (var cv in c.GetComponentsInParent<Canvas>()) { if (!cv.enabled) return false; canvas = true; }
            return canvas;
        }
    }

    internal static class PointerInput
    {
        static bool s_Hooked;
        static GameObject s_Hover;
        internal static bool s_Click;

        internal static void Hook()
        {
            if (s_Hooked) return;
            s_Hooked = true;
            PlayerHost.BeforeUpdate += Deliver;
        }

        // Active objects under canvases in draw order: canvases that sort on their own (roots, and nested ones with
        // overrideSorting) by sortingOrder, ties by creation, each depth first in sibling order.
        internal static List<GameObject> DrawOrder()
        {
            var layers = new List<(int order, List<GameObject> items)>();
            foreach (var go in World.Objects.ToArray())
                if (go.transform.parent == null && go.activeSelf) Walk(go.transform, null, layers);
            return layers.OrderBy(l => l.order).SelectMany(l => l.items).ToList();
        }

        static void Walk(Transform t, List<GameObject> layer, List<(int, List<GameObject>)> layers)
        {
            var canvas = t.GetComponent<Canvas>();
            if (canvas != null && (layer == null || canvas.overrideSorting))
            {
                layer = new List<GameObject>();
                layers.Add((canvas.sortingOrder, layer));
            }
            if (layer != null) layer.Add(t.gameObject);
            foreach (Transform c in t) if (c.gameObject.activeSelf) Walk(c, layer, layers);
        }

        // Enabled CanvasGroups from t up to one that ignores its parents.
        static IEnumerable<CanvasGroup> Groups(Transform t)
        {
            for (; t != null; t = t.parent)
                foreach (var g in t.GetComponents<CanvasGroup>())
                {
                    if (!g.enabled) continue;
                    yield return g;
                    if (g.ignoreParentGroups) yield break;
                }
        }

        internal static float Alpha(Transform t)
        {
            float a = 1f;
            foreach (var g in Groups(t)) a *= g.alpha;
            return a;
        }

        internal static Rect ScreenRect(RectTransform rt)
        {
            var c = new Vector3[4];
            rt.GetWorldCorners(c);
            Vector2 min = Vector2.Min(c[0], c[2]), max = Vector2.Max(c[0], c[2]);
            return new Rect(min, max - min);
        }

        static bool Touches(Rect a, Rect b) => a.xMin < b.xMax && a.xMax > b.xMin && a.yMin < b.yMax && a.yMax > b.yMin;

        // Wholly off the screen or outside a RectMask2D above it.
        internal static bool Clipped(RectTransform rt)
        {
            var r = ScreenRect(rt);
            if (!Touches(r, new Rect(0, 0, Screen.width, Screen.height))) return true;
            foreach (var m in rt.GetComponentsInParent<RectMask2D>())
                if (m.enabled && !Touches(r, ScreenRect((RectTransform)m.transform))) return true;
            return false;
        }

        // Graphics that take the pointer, in draw order, with their screen rects and the rect their RectMask2Ds leave.
        internal static List<(GameObject go, Rect rect, Rect clip)> Targets(List<GameObject> order)
        {
            var list = new List<(GameObject, Rect, Rect)>();
            foreach (var go in order)
                foreach (var g in go.GetComponents<Graphic>())
                {
                    if (!g.isActiveAndEnabled || !g.raycastTarget) continue;
                    var canvas = g.canvas;
                    var raycaster = canvas != null ? canvas.GetComponent<GraphicRaycaster>() : null;
                    if (raycaster == null || !raycaster.isActiveAndEnabled || Groups(g.transform).Any(x => !x.blocksRaycasts)) continue;
                    Vector2 min = new Vector2(float.MinValue, float.MinValue), max = new Vector2(float.MaxValue, float.MaxValue);
                    foreach (var m in g.GetComponentsInParent<RectMask2D>())
                        if (m.enabled)
                        {
                            var r = ScreenRect((RectTransform)m.transform);
                            min = Vector2.Max(min, r.min);
                            max = Vector2.Min(max, r.max);
                        }
                    list.Add((go, ScreenRect(g.rectTransform), new Rect(min, max - min)));
                }
            return list;
        }

        // The topmost graphic that takes the pointer at p, as GraphicRaycaster finds it.
        static GameObject Raycast(List<(GameObject go, Rect rect, Rect clip)> targets, Vector2 p)
        {
            for (int i = targets.Count - 1; i >= 0; i--)
                if (targets[i].rect.Contains(p) && targets[i].clip.Contains(p)) return targets[i].go;
            return null;
        }

        static GameObject Raycast(Vector2 p) => Raycast(Targets(DrawOrder()), p);

        // Where to try a press, as fractions of a button's on-screen rectangle: its centre, then inside its edges and corners.
        static readonly Vector2[] s_Probes =
        {
            new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.02f), new Vector2(0.5f, 0.98f), new Vector2(0.02f, 0.5f), new Vector2(0.98f, 0.5f),
            new Vector2(0.02f, 0.02f), new Vector2(0.98f, 0.02f), new Vector2(0.02f, 0.98f), new Vector2(0.98f, 0.98f),
        };

        // Active, interactable, and at one of the probe points the pointer would land on it or on something inside it;
        // point is the first such point.
        internal static bool Clickable(Button b, List<(GameObject, Rect, Rect)> targets, out Vector2 point)
        {
            point = default;
            if (!b.IsActive() || !b.IsInteractable()) return false;
            Rect r = ScreenRect((RectTransform)b.transform);
            Vector2 min = Vector2.Max(r.min, Vector2.zero), max = Vector2.Min(r.max, new Vector2(Screen.width, Screen.height));
            foreach (var f in s_Probes)
            {
                point = new Vector2(Mathf.Lerp(min.x, max.x, f.x), Mathf.Lerp(min.y, max.y, f.y));
                var hit = Raycast(targets, point);
                if (hit != null && hit.transform.IsChildOf(b.transform)) return true;
            }
            return false;
        }

        static List<T> Handlers<T>(GameObject go) where T : class, IEventSystemHandler
        {
            var list = new List<T>();
            foreach (var c in go.GetComponents<Component>())
                if (c is T h && (!(c is Behaviour b) || b.isActiveAndEnabled)) list.Add(h);
            return list;
        }

        // Calls every handler of T on go; true when there was one (ExecuteEvents.Execute).
        static bool Execute<T>(GameObject go, Action<T> f) where T : class, IEventSystemHandler
        {
            if (go == null) return false;
            var list = Handlers<T>(go);
            foreach (var h in list)
                try { f(h); }
                catch (Exception e) { Debug.LogException(e); }
            return list.Count > 0;
        }

        // The first object from go up its parents that handles T.
        static GameObject HandlerOf<T>(GameObject go) where T : class, IEventSystemHandler
        {
            for (var t = go != null ? go.transform : null; t != null; t = t.parent)
                if (Handlers<T>(t.gameObject).Count > 0) return t.gameObject;
            return null;
        }

        static GameObject ExecuteHierarchy<T>(GameObject go, Action<T> f) where T : class, IEventSystemHandler
        {
            var target = HandlerOf<T>(go);
            Execute(target, f);
            return target;
        }

        // Once the pointer has been placed (it starts at 0,0, off any button), hover follows what lies under it each
        // frame; a queued click goes down, up and click on it; the wheel goes to the scroll handler under the pointer,
        // or under the screen centre while the pointer has not been placed.
        static void Deliver()
        {
            Vector2 pos = Input.mousePosition;
            bool placed = pos != Vector2.zero;
            var data = new PointerEventData { position = pos, button = PointerEventData.InputButton.Left };
            GameObject hit = placed ? Raycast(pos) : null;
            if (placed) Hover(hit, data);
            if (s_Click)
            {
                s_Click = false;
                if (hit != null)
                {
                    var pressed = ExecuteHierarchy<IPointerDownHandler>(hit, h => h.OnPointerDown(data)) ?? HandlerOf<IPointerClickHandler>(hit);
                    Execute<IPointerUpHandler>(pressed, h => h.OnPointerUp(data));
                    if (pressed != null && pressed == HandlerOf<IPointerClickHandler>(hit))
                        Execute<IPointerClickHandler>(pressed, h => h.OnPointerClick(data));
                }
            }
            Vector2 wheel = Input.mouseScrollDelta;
            if (wheel != Vector2.zero)
            {
                if (!placed) data.position = new Vector2(Screen.width * 0.5f, Screen.height * 0.5f);
                data.scrollDelta = wheel;
                var under = placed ? hit : Raycast(data.position);
                if (under != null) ExecuteHierarchy<IScrollHandler>(under, h => h.OnScroll(data));
            }
        }

        // Exit to the old object and its parents, enter to the new one and its parents, up to the parent they share.
        static void Hover(GameObject target, PointerEventData data)
        {
            var old = s_Hover != null ? s_Hover : null;
            if (old == target) return;
            Transform common = null;
            if (old != null && target != null)
                for (var t = target.transform; t != null && common == null; t = t.parent)
                    if (old.transform.IsChildOf(t)) common = t;
            for (var t = old != null ? old.transform : null; t != null && t != common; t = t.parent)
                Execute<IPointerExitHandler>(t.gameObject, h => h.OnPointerExit(data));
            s_Hover = target;
            for (var t = target != null ? target.transform : null; t != null && t != common; t = t.parent)
                Execute<IPointerEnterHandler>(t.gameObject, h => h.OnPointerEnter(data));
        }
    }
}
