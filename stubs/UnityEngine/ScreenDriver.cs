// Stand-in of Unity's screen and pointer (the host's part) for running the game's scripts outside Unity:
// prints the active UI as text and clicks, types and slides on it. The console player and the tests use it.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace UnityEngine
{
    /// <summary>
    /// The screen as text, and the pointer.
    ///
    /// What is shown: active root canvases in sortingOrder (then hierarchy order), each walked depth-first
    /// in sibling order over active objects. A CanvasGroup with alpha 0 hides its subtree; a full-screen
    /// Image at least half opaque (a screen, or a modal's dimming backdrop) hides everything drawn before it.
    /// Each Text prints its text (rich tags stripped, blank ones skipped); the Texts under a control belong
    /// to the control. Buttons print as `[n: LABEL]` and Toggles as `[n: (x) LABEL]`, numbered 1, 2, ... in
    /// drawing order; InputFields as `<NAME: value>` (NAME is the placeholder text, else the object's name;
    /// passwords masked); Sliders as `<NAME: value (min-max)>`. A control that can't be used is marked
    /// `(disabled)`: not interactable (a CanvasGroup above may forbid it), component disabled, under a
    /// CanvasGroup that doesn't block raycasts, without any raycast-target graphic, or covered by a
    /// later-drawn full-screen raycast target. Short items side by side share a line: children of a
    /// horizontal layout group, or, in free layout, siblings (or a child and its parent's other children)
    /// whose middles lie within each other's height on the screen.
    ///
    /// Matching (Click, Type, SetSlider): a number is the control numbered so in the last
    /// Render. Otherwise the target is compared case-insensitively, rich tags stripped and blanks
    /// collapsed, with each control's label and its GameObject's name: an exact match (label or name) beats
    /// a label or name that starts with the target, which beats a label that contains it. Within the best kind of match the
    /// last drawn (topmost) usable control wins; if all of them are disabled, the call throws.
    /// </summary>
    public static class ScreenDriver
    {
        private enum Kind
        {
            Text,
            Button,
            Toggle,
            Input,
            Slider
        }

        private sealed class Entry
        {
            public Kind Kind;
            public GameObject Go;
            public Text Text;
            public Selectable Control;
            public int Order;
            public readonly List<string> Labels = new List<string>();
            public string Label;
            public string Shown;
            public bool Hidden;
            public string Disabled;
            public int Number;
        }

        private sealed class Drawn
        {
            public Graphic Graphic;
            public int Order;
            public bool BlocksRays;
            public bool Hides;
        }

        private sealed class Snapshot
        {
            public readonly List<Entry> Entries = new List<Entry>();
            public readonly List<Drawn> Covers = new List<Drawn>();
            public int Order;
        }

        private static readonly List<Selectable> s_numbered = new List<Selectable>();

        /// <summary>The active UI, top-down, one item or row of items a line.</summary>
        public static string Render()
        {
            Snapshot screen = Capture();
            s_numbered.Clear();
            List<Entry> shown = screen.Entries.Where(entry => !entry.Hidden).ToList();
            foreach (Entry entry in shown)
            {
                if (entry.Kind == Kind.Button || entry.Kind == Kind.Toggle)
                {
                    s_numbered.Add(entry.Control);
                    entry.Number = s_numbered.Count;
                }
            }

            StringBuilder output = new StringBuilder();
            string previous = null;
            List<Entry> row = new List<Entry>();
            foreach (Entry entry in shown)
            {
                if (row.Count > 0 && !SameRow(row[row.Count - 1], entry))
                {
                    Flush(row, output, ref previous);
                }
                row.Add(entry);
            }
            Flush(row, output, ref previous);
            return output.ToString();
        }

        /// <summary>Clicks a Button (runs its onClick) or a Toggle (flips it).</summary>
        public static void Click(string target)
        {
            Entry entry = Find(target, new[] { Kind.Button, Kind.Toggle }, "button");
            if (EventSystem.current != null)
            {
                // As a press does: the old selection goes, and a navigable control is selected.
                EventSystem.current.SetSelectedGameObject(null);
                if (entry.Control.navigation.mode != Navigation.Mode.None)
                    EventSystem.current.SetSelectedGameObject(entry.Go);
            }
            if (entry.Control is Button button)
                Deliver(() => button.onClick.Invoke());
            else if (entry.Control is Toggle toggle)
                Deliver(() => toggle.isOn = !toggle.isOn);
        }

        /// <summary>Selects an InputField, sets its text (onValueChanged) and ends the edit (onEndEdit).</summary>
        public static void Type(string field, string text)
        {
            Entry entry = Find(field, new[] { Kind.Input }, "input field");
            InputField input = (InputField)entry.Control;
            if (EventSystem.current != null)
                EventSystem.current.SetSelectedGameObject(entry.Go);
            Deliver(() =>
            {
                input.text = text ?? string.Empty;
                input.onEndEdit.Invoke(input.text);
            });
        }

        /// <summary>Sets a Slider's value (clamped; onValueChanged runs when it changes).</summary>
        public static void SetSlider(string nameOrLabel, float value)
        {
            Entry entry = Find(nameOrLabel, new[] { Kind.Slider }, "slider");
            Deliver(() => ((Slider)entry.Control).value = value);
        }

        /// <summary>Presses a key for the next frame: a KeyCode name, case-insensitive ("Escape", "P", "Return").</summary>
        public static void Key(string keyName)
        {
            string name = (keyName ?? string.Empty).Trim();
            if (string.Equals(name, "Esc", StringComparison.OrdinalIgnoreCase))
                name = "Escape";
            else if (string.Equals(name, "Enter", StringComparison.OrdinalIgnoreCase))
                name = "Return";
            if (!Enum.TryParse(name, true, out KeyCode key) || int.TryParse(name, out _))
                throw new InvalidOperationException("No key named '" + keyName + "'.");
            EngineHost.PressKey(key);
        }

        /// <summary>Runs the game's listeners; as Unity's event system does, an exception they throw is logged.</summary>
        private static void Deliver(Action action)
        {
            try
            {
                action();
            }
            catch (Exception exception)
            {
                Debug.LogException(exception);
            }
        }

        private static Entry Find(string target, Kind[] kinds, string what)
        {
            string wanted = Normalize(target);
            if (wanted.Length == 0)
                throw new InvalidOperationException("No " + what + " given.");
            List<Entry> candidates = Capture().Entries.Where(entry => !entry.Hidden && kinds.Contains(entry.Kind)).ToList();

            if (int.TryParse(wanted, NumberStyles.None, CultureInfo.InvariantCulture, out int number)
                && (kinds.Contains(Kind.Button) || kinds.Contains(Kind.Toggle)))
            {
                if (number < 1 || number > s_numbered.Count)
                    throw new InvalidOperationException("No button " + number + " in the last render (" + s_numbered.Count + " buttons).");
                Selectable control = s_numbered[number - 1];
                Entry numbered = control == null ? null : candidates.FirstOrDefault(entry => entry.Control == control);
                if (numbered == null)
                    throw new InvalidOperationException("No button " + number + ": it is no longer on the screen.");
                if (numbered.Disabled != null)
                    throw new InvalidOperationException("Button " + number + " '" + numbered.Label + "' is disabled (" + numbered.Disabled + ").");
                return numbered;
            }

            Func<Entry, bool>[] tiers =
            {
                entry => Normalize(entry.Label) == wanted || Normalize(entry.Go.name) == wanted,
                entry => Normalize(entry.Label).StartsWith(wanted, StringComparison.Ordinal)
                    || Normalize(entry.Go.name).StartsWith(wanted, StringComparison.Ordinal),
                entry => Normalize(entry.Label).Contains(wanted)
            };
            foreach (Func<Entry, bool> tier in tiers)
            {
                List<Entry> matches = candidates.Where(tier).ToList();
                if (matches.Count == 0)
                    continue;
                Entry usable = matches.LastOrDefault(entry => entry.Disabled == null);
                if (usable != null)
                    return usable;
                Entry last = matches[matches.Count - 1];
                throw new InvalidOperationException(Capitalize(what) + " '" + last.Label + "' is disabled (" + last.Disabled + ").");
            }
            string known = string.Join(", ", candidates.Select(entry => "'" + entry.Label + "'"));
            throw new InvalidOperationException("No " + what + " matches '" + target + "'."
                + (known.Length > 0 ? " On screen: " + known + "." : " None is on screen."));
        }

        private static Snapshot Capture()
        {
            Snapshot screen = new Snapshot();
            List<Canvas> canvases = new List<Canvas>();
            foreach (GameObject root in EngineHost.RootObjects())
            {
                if (root != null && root.activeSelf)
                    FindCanvases(root.transform, canvases);
            }
            // A stable sort: equal sorting orders keep hierarchy order.
            foreach (Canvas canvas in canvases.OrderBy(canvas => canvas.sortingOrder).ToList())
                Walk(screen, canvas.transform, null, false);

            foreach (Entry entry in screen.Entries)
            {
                Finish(entry);
                foreach (Drawn cover in screen.Covers)
                {
                    if (cover.Order <= entry.Order || cover.Graphic.transform.IsChildOf(entry.Go.transform))
                        continue;
                    if (cover.Hides)
                        entry.Hidden = true;
                    if (cover.BlocksRays && entry.Control != null && entry.Disabled == null)
                        entry.Disabled = "covered by '" + cover.Graphic.name + "'";
                }
            }
            return screen;
        }

        private static void FindCanvases(Transform t, List<Canvas> canvases)
        {
            Canvas canvas = t.GetComponent<Canvas>();
            if (canvas != null && canvas.enabled)
            {
                canvases.Add(canvas);
                return;
            }
            for (int i = 0; i < t.childCount; i++)
            {
                Transform child = t.GetChild(i);
                if (child.gameObject.activeSelf)
                    FindCanvases(child, canvases);
            }
        }

        private static void Walk(Snapshot screen, Transform t, Entry owner, bool raysOff)
        {
            GameObject go = t.gameObject;
            if (!go.activeSelf)
                return;
            foreach (CanvasGroup group in t.GetComponents<CanvasGroup>())
            {
                if (!group.enabled)
                    continue;
                if (group.alpha <= 0f)
                    return;
                if (!group.blocksRaycasts)
                    raysOff = true;
            }

            int order = screen.Order++;
            foreach (Graphic graphic in t.GetComponents<Graphic>())
            {
                if (graphic.enabled && (graphic.raycastTarget && !raysOff || HidesBelow(graphic)) && IsFullScreen(graphic))
                {
                    screen.Covers.Add(new Drawn
                    {
                        Graphic = graphic,
                        Order = order,
                        BlocksRays = graphic.raycastTarget && !raysOff,
                        Hides = HidesBelow(graphic)
                    });
                }
            }

            Selectable control = (Selectable)t.GetComponent<Button>() ?? (Selectable)t.GetComponent<Toggle>()
                ?? (Selectable)t.GetComponent<InputField>() ?? t.GetComponent<Slider>();
            if (control != null)
            {
                Entry entry = new Entry
                {
                    Kind = control is Button ? Kind.Button : control is Toggle ? Kind.Toggle : control is InputField ? Kind.Input : Kind.Slider,
                    Go = go,
                    Control = control,
                    Order = order,
                    Disabled = UsableProblem(control, raysOff)
                };
                screen.Entries.Add(entry);
                owner = entry;
            }

            Text text = t.GetComponent<Text>();
            if (text != null && text.enabled && text.color.a > 0f)
            {
                string shown = Text.VisibleText(text).Trim();
                if (shown.Length > 0)
                {
                    if (owner == null)
                        screen.Entries.Add(new Entry { Kind = Kind.Text, Go = go, Text = text, Order = order, Shown = shown });
                    else if (owner.Kind != Kind.Input)
                        owner.Labels.Add(shown);
                }
            }

            for (int i = 0; i < t.childCount; i++)
                Walk(screen, t.GetChild(i), owner, raysOff);
        }

        private static string UsableProblem(Selectable control, bool raysOff)
        {
            if (!control.enabled)
                return "component disabled";
            if (!control.IsInteractable())
                return "not interactable";
            if (raysOff)
                return "a CanvasGroup lets the pointer through";
            foreach (Graphic graphic in control.GetComponentsInChildren<Graphic>())
            {
                if (graphic.raycastTarget && graphic.isActiveAndEnabled)
                    return null;
            }
            return "nothing of it takes the pointer";
        }

        /// <summary>Sets the entry's label and the text it prints.</summary>
        private static void Finish(Entry entry)
        {
            string mark = entry.Disabled != null ? " (disabled)" : string.Empty;
            switch (entry.Kind)
            {
                case Kind.Text:
                    entry.Label = entry.Shown;
                    return;
                case Kind.Button:
                    entry.Label = LabelOf(entry, false);
                    break;
                case Kind.Toggle:
                    entry.Label = LabelOf(entry, true);
                    break;
                case Kind.Input:
                {
                    InputField input = (InputField)entry.Control;
                    string placeholder = input.placeholder is Text hint ? Text.VisibleText(hint).Trim() : string.Empty;
                    entry.Label = placeholder.Length > 0 ? placeholder : entry.Go.name;
                    string value = input.IsMasked ? new string('*', input.text.Length) : input.text.Replace("\n", " / ");
                    entry.Shown = "<" + entry.Label + ": " + value + ">" + mark;
                    return;
                }
                case Kind.Slider:
                {
                    Slider slider = (Slider)entry.Control;
                    entry.Label = LabelOf(entry, true);
                    entry.Shown = "<" + entry.Label + ": " + Number(slider.value) + " (" + Number(slider.minValue) + "-" + Number(slider.maxValue) + ")>" + mark;
                    return;
                }
            }
            // Buttons and toggles get their number at render time; see Shown().
        }

        private static string Shown(Entry entry)
        {
            if (entry.Kind != Kind.Button && entry.Kind != Kind.Toggle)
                return entry.Shown;
            string mark = entry.Disabled != null ? " (disabled)" : string.Empty;
            string check = entry.Kind == Kind.Toggle ? (((Toggle)entry.Control).isOn ? "(x) " : "( ) ") : string.Empty;
            return "[" + entry.Number + ": " + check + entry.Label + mark + "]";
        }

        /// <summary>The control's own texts joined (each once); else, when asked, the nearest Text beside it (before,
        /// then after); else its GameObject's name.</summary>
        private static string LabelOf(Entry entry, bool lookBeside)
        {
            List<string> parts = entry.Labels.Select(label => label.Replace("\r", string.Empty).Replace("\n", " ")).Distinct().ToList();
            if (parts.Count > 0)
                return string.Join(" | ", parts);
            Transform parent = entry.Go.transform.parent;
            if (lookBeside && parent != null)
            {
                int index = entry.Go.transform.GetSiblingIndex();
                for (int i = index - 1; i >= 0; i--)
                {
                    string beside = SiblingText(parent.GetChild(i));
                    if (beside != null)
                        return beside;
                }
                for (int i = index + 1; i < parent.childCount; i++)
                {
                    string beside = SiblingText(parent.GetChild(i));
                    if (beside != null)
                        return beside;
                }
            }
            return entry.Go.name;
        }

        private static string SiblingText(Transform sibling)
        {
            if (!sibling.gameObject.activeSelf || sibling.GetComponent<Selectable>() != null)
                return null;
            Text text = sibling.GetComponent<Text>();
            string shown = text != null ? Text.VisibleText(text).Trim() : string.Empty;
            return shown.Length > 0 ? shown.Replace("\n", " ") : null;
        }

        /// <summary>Side by side: both short one-liners whose nearest common parent is not a vertical
        /// layout, and either a horizontal layout or, in free layout, the parent of one of them, with each
        /// one's middle inside the other's height on the screen.</summary>
        private static bool SameRow(Entry a, Entry b)
        {
            if (!IsShort(a) || !IsShort(b))
                return false;
            Transform common = a.Go.transform;
            while (common != null && !b.Go.transform.IsChildOf(common))
                common = common.parent;
            if (common == null || common.GetComponent<Canvas>() != null)
                return false;
            if (common.GetComponent<VerticalLayoutGroup>() != null || common.GetComponent<GridLayoutGroup>() != null)
                return false;
            if (common.GetComponent<HorizontalLayoutGroup>() != null)
                return true;
            if (a.Go.transform.parent != common && b.Go.transform.parent != common)
                return false;
            RectTransform ra = a.Go.transform as RectTransform;
            RectTransform rb = b.Go.transform as RectTransform;
            if (ra == null || rb == null)
                return false;
            Rect x = RectTransformUtility.ScreenRect(ra);
            Rect y = RectTransformUtility.ScreenRect(rb);
            float reach = Mathf.Min(x.height, y.height) * 0.5f + 1f;
            return Mathf.Abs(x.center.y - y.center.y) <= reach;
        }

        private static bool IsShort(Entry entry)
        {
            string shown = Shown(entry);
            return shown.IndexOf('\n') < 0 && shown.Length <= 60;
        }

        private static void Flush(List<Entry> row, StringBuilder output, ref string previous)
        {
            if (row.Count == 0)
                return;
            string line = string.Join("  ", row.Select(Shown));
            row.Clear();
            foreach (string part in line.Split('\n'))
            {
                string trimmed = part.Trim();
                if (trimmed.Length == 0 || trimmed == previous)
                    continue;
                output.Append(trimmed).Append('\n');
                previous = trimmed;
            }
        }

        private static bool HidesBelow(Graphic graphic)
        {
            if (!(graphic is Image))
                return false;
            float alpha = graphic.color.a;
            for (Transform t = graphic.transform; t != null; t = t.parent)
            {
                foreach (CanvasGroup group in t.GetComponents<CanvasGroup>())
                {
                    if (group.enabled)
                        alpha *= group.alpha;
                }
            }
            return alpha >= 0.5f;
        }

        private static bool IsFullScreen(Graphic graphic)
        {
            RectTransform rect = graphic.rectTransform;
            Canvas canvas = graphic.canvas;
            if (rect == null || canvas == null)
                return false;
            Rect area = RectTransformUtility.ScreenRect(rect);
            Rect screen = RectTransformUtility.ScreenRect((RectTransform)canvas.rootCanvas.transform);
            return area.xMin <= screen.xMin + 1f && area.yMin <= screen.yMin + 1f
                && area.xMax >= screen.xMax - 1f && area.yMax >= screen.yMax - 1f;
        }

        private static string Normalize(string value)
        {
            string plain = Text.StripTags(value ?? string.Empty).Trim().ToLowerInvariant();
            return string.Join(" ", plain.Split(new[] { ' ', '\t', '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries));
        }

        private static string Number(float value)
        {
            return value.ToString("0.##", CultureInfo.InvariantCulture);
        }

        private static string Capitalize(string value)
        {
            return char.ToUpperInvariant(value[0]) + value.Substring(1);
        }
    }
}
