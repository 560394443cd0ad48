/*
 * Builds three self-contained uGUI controls from UIFactory parts: a labelled 0–1 volume slider, a
 * window-mode and resolution chooser, and a draggable now-playing music bar. Each is made by a
 * static Create that builds the object tree, adds the component and captures the widget in
 * listener closures. The component fields (_valueText, _modeText, _body and the others) are set
 * only there, so the components work only when made through Create. The display chooser reads
 * Screen and PlayerPrefs into local choices, shows them on every arrow press, and touches the
 * screen only from Apply. The music bar instead polls ShowdownAudioManager every frame and
 * rewrites its text only when the track changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

namespace Showdown31
{
    /// <summary>
    /// A settings row: label, a 0-1 slider named after the label, and the value in percent.
    /// </summary>
    public sealed class VolumeSliderWidget : MonoBehaviour
    {
        /// <summary>
        /// Set only by Create; ShowValue writes through it.
        /// </summary>
        private Text _valueText;

        /// <summary>
        /// The row stretches across its parent, and its height comes from the LayoutElement, which
        /// a vertical layout group reads. onChanged may be null.
        /// </summary>
        public static VolumeSliderWidget Create(Transform parent, string label, float initial, Action<float> onChanged)
        {
            RectTransform row = UIFactory.CreateRect(parent, label + " Row", Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero);
            row.sizeDelta = new Vector2(0f, 54f);
            row.gameObject.AddComponent<LayoutElement>().preferredHeight = 54f;
            VolumeSliderWidget widget = row.gameObject.AddComponent<VolumeSliderWidget>();

            Text labelText = UIFactory.CreateText(row, "Label", label, 19, UIFactory.Muted, TextAnchor.MiddleLeft, FontStyle.Bold);
            // The label takes the left 34% of the row, inset 12 units from its left edge.
            labelText.rectTransform.anchorMax = new Vector2(0.34f, 1f);
            labelText.rectTransform.offsetMin = new Vector2(12f, 0f);

            // The slider takes 36%–86% of the row's width and is 28 units tall, centred
            // vertically. Its object is named after the label itself.
            RectTransform sliderRect = UIFactory.CreateRect(row, label, new Vector2(0.36f, 0.5f), new Vector2(0.86f, 0.5f), new Vector2(0f, -14f), new Vector2(0f, 14f));
            // The track is inset 6 units top and bottom, so it is 16 units tall inside the 28-unit
            // slider.
            Image background = UIFactory.CreatePanel(sliderRect, "Background", new Color32(28, 39, 51, 255), Vector2.zero, Vector2.one, new Vector2(0f, 6f), new Vector2(0f, -6f));
            RectTransform fillArea = UIFactory.CreateRect(sliderRect, "Fill Area", Vector2.zero, Vector2.one, new Vector2(4f, 8f), new Vector2(-4f, -8f));
            Image fill = UIFactory.CreatePanel(fillArea, "Fill", UIFactory.Accent, Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero);
            fill.raycastTarget = false;
            // The 12-unit inset on each side means the 28-wide handle, centred on the ends at 0
            // and 1, overhangs the slider rect by only 2 units.
            RectTransform handleArea = UIFactory.CreateRect(sliderRect, "Handle Slide Area", Vector2.zero, Vector2.one, new Vector2(12f, 0f), new Vector2(-12f, 0f));
            Image handle = UIFactory.CreateSpriteImage(handleArea, "Handle", UIFactory.CircleSprite, Color.white);
            // Slider stretches the handle's anchors vertically, so a height of 0 makes it fill the
            // slide area's height.
            handle.rectTransform.sizeDelta = new Vector2(28f, 0f);

            Slider slider = sliderRect.gameObject.AddComponent<Slider>();
            slider.direction = Slider.Direction.LeftToRight;
            slider.fillRect = fill.rectTransform;
            slider.handleRect = handle.rectTransform;
            slider.targetGraphic = handle;
            slider.minValue = 0f;
            slider.maxValue = 1f;
            slider.wholeNumbers = false;
            // Clamping keeps an out-of-range start inside the slider's range, e.g. 1.4 becomes 1.
            // No listener is attached yet, so nothing is notified.
            slider.SetValueWithoutNotify(Mathf.Clamp01(initial));
            // With a raycast target under the slider, clicks on the track reach the Slider and
            // move the value to the click point.
            background.raycastTarget = true;

            // The value text takes the right 12% of the row, inset 12 units from the right edge.
            widget._valueText = UIFactory.CreateText(row, "Value", string.Empty, 19, Color.white, TextAnchor.MiddleRight, FontStyle.Bold);
            widget._valueText.rectTransform.anchorMin = new Vector2(0.88f, 0f);
            widget._valueText.rectTransform.offsetMax = new Vector2(-12f, 0f);
            // Shows the starting value before any change arrives.
            widget.ShowValue(slider.value);
            // The percent text is updated before the caller's callback runs.
            slider.onValueChanged.AddListener(value =>
            {
                widget.ShowValue(value);
                onChanged?.Invoke(value);
            });
            return widget;
        }

        private void ShowValue(float value)
        {
            // Rounds to whole percent, e.g. 0.456 gives 45.6 and shows "46%".
            _valueText.text = Mathf.RoundToInt(value * 100f) + "%";
        }
    }

    /// <summary>
    /// The display options of the settings screen: window mode and resolution. Changes wait for
    /// ApplyAndSave (SAVE SETTINGS), which applies them through Screen and keeps them.
    /// </summary>
    public sealed class DisplaySettingsWidget : MonoBehaviour
    {
        /// <summary>
        /// All three keys are written together by ApplyAndSave. The presence of ModeKey alone
        /// decides whether Create reapplies them at start.
        /// </summary>
        private const string WidthKey = "Showdown31.Display.Width";
        private const string HeightKey = "Showdown31.Display.Height";
        private const string ModeKey = "Showdown31.Display.Mode";

        /// <summary>
        /// Parallel arrays: _modeIndex indexes both, so they must keep the same order and length.
        /// </summary>
        private static readonly FullScreenMode[] Modes = { FullScreenMode.FullScreenWindow, FullScreenMode.ExclusiveFullScreen, FullScreenMode.Windowed };
        private static readonly string[] ModeLabels = { "BORDERLESS FULLSCREEN", "FULLSCREEN", "WINDOWED" };

        /// <summary>
        /// One entry per width×height, sorted by width then height. _resolutionIndex points into
        /// it.
        /// </summary>
        private readonly List<Resolution> _resolutions = new List<Resolution>();
        private int _modeIndex;
        private int _resolutionIndex;
        private Text _modeText;
        private Text _resolutionText;
        private Action<string> _toast;
        /// <summary>
        /// Makes the save hint appear only once per widget.
        /// </summary>
        private bool _hintShown;

        /// <summary>
        /// Order matters here: LoadChoices must fill the list and indexes before Apply and Refresh
        /// index into them. Both row texts must exist before Refresh writes to them.
        /// </summary>
        public static DisplaySettingsWidget Create(Transform parent, Action<string> toast)
        {
            RectTransform root = UIFactory.CreateRect(parent, "Display Settings", Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero);
            DisplaySettingsWidget widget = root.gameObject.AddComponent<DisplaySettingsWidget>();
            widget._toast = toast;
            widget.LoadChoices();
            // Saved choices are put back in force when the game starts.
            if (PlayerPrefs.HasKey(ModeKey)) widget.Apply();

            RectTransform title = UIFactory.CreateText(root, "Display Title", "DISPLAY", 17, UIFactory.Muted, TextAnchor.MiddleLeft, FontStyle.Bold).rectTransform;
            UIFactory.SetCenteredRect(title, new Vector2(-435f, 115f), new Vector2(150f, 30f));
            // The arrows only move an index and redraw the row; nothing reaches Screen until
            // ApplyAndSave.
            widget._modeText = widget.CreateRow(root, 45f, "WINDOW MODE", "Window Mode", () => widget.Cycle(ref widget._modeIndex, Modes.Length, -1), () => widget.Cycle(ref widget._modeIndex, Modes.Length, 1));
            widget._resolutionText = widget.CreateRow(root, -35f, "RESOLUTION", "Resolution", () => widget.Cycle(ref widget._resolutionIndex, widget._resolutions.Count, -1), () => widget.Cycle(ref widget._resolutionIndex, widget._resolutions.Count, 1));
            widget.Refresh();
            return widget;
        }

        /// <summary>
        /// Applies the choice first, then stores the size and the FullScreenMode value.
        /// PlayerPrefs.Save writes them to disk.
        /// </summary>
        public void ApplyAndSave()
        {
            Apply();
            Resolution resolution = _resolutions[_resolutionIndex];
            PlayerPrefs.SetInt(WidthKey, resolution.width);
            PlayerPrefs.SetInt(HeightKey, resolution.height);
            // The enum's integer is stored, not the array index, so LoadChoices maps it back with
            // Array.IndexOf.
            PlayerPrefs.SetInt(ModeKey, (int)Modes[_modeIndex]);
            PlayerPrefs.Save();
        }

        private void Apply()
        {
            Resolution resolution = _resolutions[_resolutionIndex];
            Screen.SetResolution(resolution.width, resolution.height, Modes[_modeIndex]);
        }

        /// <summary>
        /// The choices are the screen's resolutions (one per size, smallest first). The saved
        /// values are chosen when present, else the current screen.
        /// </summary>
        private void LoadChoices()
        {
            // Screen.resolutions can list one size several times, once per refresh rate. Only the
            // first entry of each size is kept. A null array counts as empty.
            foreach (Resolution resolution in Screen.resolutions ?? new Resolution[0])
            {
                if (!_resolutions.Any(item => item.width == resolution.width && item.height == resolution.height))
                    _resolutions.Add(resolution);
            }

            // Falls back to the current window size when nothing was saved.
            int width = PlayerPrefs.GetInt(WidthKey, Screen.width);
            int height = PlayerPrefs.GetInt(HeightKey, Screen.height);
            _resolutionIndex = _resolutions.FindIndex(item => item.width == width && item.height == height);
            // A size the display does not list, or any size when the list is empty, is added so
            // the list has at least one entry and the later lookup finds it.
            if (_resolutionIndex < 0)
            {
                _resolutions.Add(new Resolution { width = width, height = height });
            }

            // Orders by width, then height, e.g. 1280×1024, 1920×1080, 1920×1200.
            _resolutions.Sort((a, b) => a.width != b.width ? a.width.CompareTo(b.width) : a.height.CompareTo(b.height));
            // Sorting moves entries, so the index is looked up again; the entry was guaranteed
            // above, so it is not negative.
            _resolutionIndex = _resolutions.FindIndex(item => item.width == width && item.height == height);

            // A MaximizedWindow value is shown as Windowed. Any other value missing from Modes
            // gives -1, which Max turns into 0, borderless fullscreen.
            FullScreenMode mode = (FullScreenMode)PlayerPrefs.GetInt(ModeKey, (int)Screen.fullScreenMode);
            _modeIndex = Mathf.Max(0, Array.IndexOf(Modes, mode == FullScreenMode.MaximizedWindow ? FullScreenMode.Windowed : mode));
        }

        /// <summary>
        /// Lays out one row at height y from the parent's centre: label at x −330, previous arrow
        /// at −40, value at 160, next arrow at 360. Returns the value text so Refresh can rewrite
        /// it.
        /// </summary>
        private Text CreateRow(Transform parent, float y, string label, string name, Action previous, Action next)
        {
            RectTransform labelRect = UIFactory.CreateText(parent, name + " Label", label, 19, UIFactory.Muted, TextAnchor.MiddleLeft, FontStyle.Bold).rectTransform;
            UIFactory.SetCenteredRect(labelRect, new Vector2(-330f, y), new Vector2(300f, 36f));

            Button previousButton = UIFactory.CreateButton(parent, "‹", previous, UIFactory.PanelSoft, new Vector2(52f, 44f));
            previousButton.name = "Previous " + name;
            UIFactory.SetCenteredRect(previousButton.GetComponent<RectTransform>(), new Vector2(-40f, y), new Vector2(52f, 44f));

            Text value = UIFactory.CreateText(parent, name + " Value", string.Empty, 19, Color.white, TextAnchor.MiddleCenter, FontStyle.Bold);
            UIFactory.SetCenteredRect(value.rectTransform, new Vector2(160f, y), new Vector2(330f, 36f));

            Button nextButton = UIFactory.CreateButton(parent, "›", next, UIFactory.PanelSoft, new Vector2(52f, 44f));
            nextButton.name = "Next " + name;
            UIFactory.SetCenteredRect(nextButton.GetComponent<RectTransform>(), new Vector2(360f, y), new Vector2(52f, 44f));
            return value;
        }

        /// <summary>
        /// index is a ref to one of the widget's index fields. An empty choice list leaves
        /// everything untouched.
        /// </summary>
        private void Cycle(ref int index, int count, int step)
        {
            if (count == 0) return;
            // The double modulo keeps negative steps in range: index 0, step −1, count 3 gives −1
            // % 3 = −1, then (−1 + 3) % 3 = 2.
            index = ((index + step) % count + count) % count;
            Refresh();
            if (!_hintShown)
            {
                _hintShown = true;
                _toast?.Invoke("Display changes apply when you press SAVE SETTINGS.");
            }
        }

        /// <summary>
        /// Only writes the labels; it does not apply anything.
        /// </summary>
        private void Refresh()
        {
            _modeText.text = ModeLabels[_modeIndex];
            Resolution resolution = _resolutions[_resolutionIndex];
            _resolutionText.text = resolution.width + " × " + resolution.height;
        }
    }

    /// <summary>
    /// A small draggable music player on the canvas: the track now playing, with previous and next
    /// buttons that move through ShowdownAudioManager's tracks. It hides itself while there is no
    /// music, and remembers where it was dragged.
    /// </summary>
    public sealed class ShowdownJukeboxWidget : MonoBehaviour
    {
        /// <summary>
        /// Passed to the drag handle along with the frame.
        /// </summary>
        private const string PositionPrefix = "Showdown31.Jukebox";

        private GameObject _body;
        private Text _trackText;
        /// <summary>
        /// The last track name written, which lets Refresh skip rewriting the text each frame.
        /// </summary>
        private string _shownTrack = string.Empty;

        /// <summary>
        /// The frame is 430×62, pinned by its bottom-right corner 24 units in from the root's
        /// bottom-right corner.
        /// </summary>
        public static ShowdownJukeboxWidget Create(RectTransform root)
        {
            RectTransform frame = UIFactory.CreateRect(root, "Jukebox", new Vector2(1f, 0f), new Vector2(1f, 0f), Vector2.zero, Vector2.zero);
            frame.pivot = new Vector2(1f, 0f);
            frame.sizeDelta = new Vector2(430f, 62f);
            frame.anchoredPosition = new Vector2(-24f, 24f);
            ShowdownJukeboxWidget widget = frame.gameObject.AddComponent<ShowdownJukeboxWidget>();

            // The body, not the frame, is what gets hidden, so this component's Update keeps
            // running and can show the body again.
            Image body = UIFactory.CreatePanel(frame, "Jukebox Body", new Color32(14, 20, 29, 235), Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero);
            widget._body = body.gameObject;
            widget._trackText = UIFactory.CreateText(body.transform, "Track", string.Empty, 16, Color.white, TextAnchor.MiddleLeft, FontStyle.Bold);
            widget._trackText.horizontalOverflow = HorizontalWrapMode.Overflow;
            widget._trackText.rectTransform.offsetMin = new Vector2(16f, 0f);
            // The 118 units on the right hold the two 46-wide buttons: the next button spans 10–56
            // and the previous button 62–108 from the right edge, leaving a 10-unit gap.
            widget._trackText.rectTransform.offsetMax = new Vector2(-118f, 0f);

            // With no audio manager the click does nothing beyond the button's own handling.
            Button previous = UIFactory.CreateButton(body.transform, "◀", () => ShowdownAudioManager.Instance?.SkipTrack(-1), UIFactory.PanelSoft, new Vector2(46f, 42f));
            previous.name = "Previous Track";
            PlaceRight(previous, -62f);
            Button next = UIFactory.CreateButton(body.transform, "▶", () => ShowdownAudioManager.Instance?.SkipTrack(1), UIFactory.PanelSoft, new Vector2(46f, 42f));
            next.name = "Next Track";
            PlaceRight(next, -10f);

            // Drags anywhere on the body that are not taken by a button move the whole widget.
            frame.gameObject.AddComponent<ShowdownWidgetDragHandle>().Configure(frame, PositionPrefix);
            widget.Refresh();
            return widget;
        }

        /// <summary>
        /// Anchor and pivot sit at the parent's right middle, so x is the distance from the
        /// parent's right edge to the button's right edge.
        /// </summary>
        private static void PlaceRight(Button button, float x)
        {
            RectTransform rect = button.GetComponent<RectTransform>();
            rect.anchorMin = new Vector2(1f, 0.5f);
            rect.anchorMax = new Vector2(1f, 0.5f);
            rect.pivot = new Vector2(1f, 0.5f);
            rect.anchoredPosition = new Vector2(x, 0f);
        }

        /// <summary>
        /// Polls every frame, since the track can change without any event reaching the widget.
        /// </summary>
        private void Update()
        {
            Refresh();
        }

        private void Refresh()
        {
            ShowdownAudioManager audio = ShowdownAudioManager.Instance;
            bool hasMusic = audio != null && audio.MusicClipCount > 0;
            // Comparing first avoids calling SetActive every frame.
            if (_body.activeSelf != hasMusic) _body.SetActive(hasMusic);
            string track = hasMusic ? audio.CurrentTrackName ?? string.Empty : string.Empty;
            // On the first call both the track and _shownTrack are empty, but the text is still
            // empty too, so the call falls through and writes "◉ MUSIC STOPPED".
            if (track == _shownTrack && _trackText.text.Length > 0) return;
            _shownTrack = track;
            // An empty or missing track name shows the stopped text.
            _trackText.text = track.Length > 0 ? "◉ " + track.ToUpperInvariant() : "◉ MUSIC STOPPED";
        }
    }
}
