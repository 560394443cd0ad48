/*
 * Resolves every card, table and menu sprite from one ShowdownVisualLibrary asset, loaded once
 * from Resources and cached in static fields; card fronts and backs are then found through lazily
 * built dictionaries. The lobby background falls back to Resources and then to image files on
 * disk. ShowdownWidgetDragHandle lets the player drag a UI rect inside its parent and stores the
 * result in PlayerPrefs under a per-widget prefix.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Showdown31
{
    /// <summary>
    /// Runtime visual manifest. Art can be added later without changing gameplay code.
    /// Loaded from the ShowdownVisualLibrary resource.
    /// Card fronts are keyed RankToken_SuitToken, e.g. 10_d, q_c, j_h, a_s.
    /// </summary>
    public static class ShowdownVisuals
    {
        /// <summary>
        /// Null until the first LoadLibrary call; Reload sets it back to null so the next access
        /// loads again.
        /// </summary>
        private static ShowdownVisualLibrary _library;
        /// <summary>
        /// Keys are lowercased card keys; built on the first TryGetCardFront call and then reused
        /// until Reload.
        /// </summary>
        private static Dictionary<string, Sprite> _cardLookup;
        private static Dictionary<string, CardBackReference> _backLookup;
        /// <summary>
        /// Caches the lobby sprite found in Resources or built from a texture. Reload does not
        /// clear this or the texture, so once found it stays for the session.
        /// </summary>
        private static Sprite _runtimeLobbyBackground;
        private static Texture2D _runtimeLobbyTexture;
        public static Sprite MainMenuBackground => LoadLibrary()?.MainMenuBackground;
        public static Sprite TableBackground => LoadLibrary()?.TableBackground;
        public static Sprite LobbyBackground
        {
            get
            {
                // A sprite assigned in the library always takes priority over every fallback
                // below.
                var assigned = LoadLibrary()?.LobbyBackground;
                if (assigned != null) return assigned;

                if (_runtimeLobbyBackground != null)
                    return _runtimeLobbyBackground;

                // Each name is tried in order and the first hit wins; a sprite found here is
                // cached so later calls return above.
                var resourceSprite = Resources.Load<Sprite>("Lobby UI Image Runtime")
                                      ?? Resources.Load<Sprite>("Lobby UI Active Source")
                                      ?? Resources.Load<Sprite>("Lobby UI Image");
                if (resourceSprite != null)
                {
                    _runtimeLobbyBackground = resourceSprite;
                    return resourceSprite;
                }

                // The same names are tried again as raw textures, in case the images were imported
                // as textures rather than sprites.
                var resourceTexture = Resources.Load<Texture2D>("Lobby UI Image Runtime")
                                      ?? Resources.Load<Texture2D>("Lobby UI Active Source")
                                      ?? Resources.Load<Texture2D>("Lobby UI Image");
                if (resourceTexture != null)
                    return CreateRuntimeLobbySprite(resourceTexture);

                string[] paths = new[]
                {
                    Path.Combine(Application.streamingAssetsPath, "Lobby Background 1.png"),
                    Path.Combine(Application.streamingAssetsPath, "Lobby Background 1.png"),
                    Path.Combine(Application.dataPath, "Images", "Lobby UI Active Source.png"),
                    Path.Combine(Application.dataPath, "Images", "Lobby Background 1.png"),
                    Path.Combine(Application.dataPath, "Resources", "Lobby Background 1.png"),
                    Path.Combine(Application.dataPath, "Resources", "Lobby Background 1.png")
                };

                // Each path is tried in order; a missing file is skipped, and an exception is
                // logged as a warning before the next path is tried.
                foreach (string path in paths)
                {
                    try
                    {
                        if (!File.Exists(path)) continue;

                        byte[] bytes = File.ReadAllBytes(path);
                        // LoadImage resizes this 2x2 texture to the decoded image size; a failed
                        // decode destroys it so nothing is left behind.
                        Texture2D texture = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                        if (!texture.LoadImage(bytes, false))
                        {
                            UnityEngine.Object.Destroy(texture);
                            continue;
                        }

                        texture.name = "Lobby UI Image Runtime";
                        _runtimeLobbyTexture = texture;
                        return CreateRuntimeLobbySprite(texture);
                    }
                    catch (Exception ex)
                    {
                        Debug.LogWarning($"31 Showdown could not load lobby artwork from {path}: {ex.Message}");
                    }
                }

                // Reached only when every source fails; the getter returns null and repeats the
                // whole search on the next call.
                Debug.LogError("31 Showdown could not load Lobby Background 1.png. Expected it in Assets/Resources or StreamingAssets.");
                return null;
            }
        }

        private static Sprite CreateRuntimeLobbySprite(Texture2D texture)
        {
            if (texture == null) return null;

            // Uses the full texture with a centred pivot and 100 pixels per unit, and caches the
            // result for later LobbyBackground reads.
            _runtimeLobbyBackground = Sprite.Create(
                texture,
                new Rect(0f, 0f, texture.width, texture.height),
                new Vector2(0.5f, 0.5f),
                100f);
            _runtimeLobbyBackground.name = "Lobby UI Image Runtime Sprite";
            return _runtimeLobbyBackground;
        }
        /// <summary>
        /// Never null: a missing library or a null CardBacks array gives an empty array.
        /// </summary>
        public static CardBackReference[] CardBacks => LoadLibrary()?.CardBacks ?? Array.Empty<CardBackReference>();
        public static string SelectedCardBackKey
        {
            get
            {
                var backs = CardBacks;
                if (backs.Length == 0) return string.Empty;
                string saved = CardBackProgression.SelectedKey;
                // The saved key must match a back's key exactly, including case; otherwise the
                // getter falls back to "back_light" (ignoring case), then the first non-null back,
                // then an empty string.
                if (!string.IsNullOrWhiteSpace(saved) && backs.Any(item => item != null && item.Key == saved))
                    return saved;
                return backs.FirstOrDefault(item => item != null && string.Equals(item.Key, "back_light", StringComparison.OrdinalIgnoreCase))?.Key
                       ?? backs.FirstOrDefault(item => item != null)?.Key
                       ?? string.Empty;
            }
            // The value is stored as given, without checking it; the getter checks it on each
            // read.
            set => CardBackProgression.SelectedKey = value;
        }
        public static Sprite CardBack => GetCardBack(SelectedCardBackKey);

        /// <summary>
        /// Clears the cached library and lookups. Useful if assets are replaced
        /// without restarting Unity's play session.
        /// </summary>
        public static void Reload()
        {
            _library = null;
            _cardLookup = null;
            _backLookup = null;
            LoadLibrary();
        }

        public static Sprite GetCardBack(string key)
        {
            var library = LoadLibrary();
            if (library == null) return null;
            BuildBackLookup();
            // A key is used only if its entry has a sprite; otherwise the fallback chain runs:
            // "back_light" with a sprite, then any back with a sprite, then LegacyCardBack.
            if (!string.IsNullOrWhiteSpace(key) && _backLookup.TryGetValue(key, out var specific) && specific?.Sprite != null)
                return specific.Sprite;
            return library.CardBacks?.FirstOrDefault(item => item?.Sprite != null && string.Equals(item.Key, "back_light", StringComparison.OrdinalIgnoreCase))?.Sprite
                   ?? library.CardBacks?.FirstOrDefault(item => item?.Sprite != null)?.Sprite
                   ?? library.LegacyCardBack;
        }

        public static CardBackReference GetCardBackReference(string key)
        {
            // Unlike GetCardBack, this does not check the library first; when the library is
            // missing, CardBacks is empty, so the lookup is built empty and stays cached until
            // Reload.
            BuildBackLookup();
            if (!string.IsNullOrWhiteSpace(key) && _backLookup.TryGetValue(key, out var reference))
                return reference;
            // Falls back to the first non-null back even if it has no sprite; returns null when
            // there are none.
            return CardBacks.FirstOrDefault(item => item != null);
        }

        public static bool TryGetCardFront(Card card, out Sprite sprite)
        {
            if (LoadLibrary() == null) { sprite = null; return false; }
            if (_cardLookup == null)
            {
                // Entries with no sprite or a blank key are dropped. Keys are lowercased, so "Q_C"
                // and "q_c" merge, and the first entry of a duplicate group wins.
                _cardLookup = _library.CardFronts?.Where(item => item != null && item.Sprite != null && !string.IsNullOrWhiteSpace(item.Key)).GroupBy(item => item.Key.ToLowerInvariant()).ToDictionary(group => group.Key, group => group.First().Sprite) ?? new Dictionary<string, Sprite>();
            }
            // Reports success only for a non-null sprite, so callers can fall back to their own
            // rendering when it returns false.
            return _cardLookup.TryGetValue(GetKey(card), out sprite) && sprite != null;
        }

        public static string GetKey(Card card)
        {
            // Queen of Clubs gives "q_c". A non-face rank uses its enum's integer value, so the
            // key depends on how CardRank numbers its members.
            return RankToken(card.Rank) + "_" + SuitToken(card.Suit);
        }

        private static void BuildBackLookup()
        {
            if (_backLookup != null) return;
            // Grouping and lookup both ignore case, so a request for "BACK_LIGHT" finds
            // "back_light"; the first of any duplicates is kept.
            _backLookup = CardBacks.Where(item => item != null && !string.IsNullOrWhiteSpace(item.Key)).GroupBy(item => item.Key, StringComparer.OrdinalIgnoreCase).ToDictionary(group => group.Key, group => group.First(), StringComparer.OrdinalIgnoreCase);
        }

        private static ShowdownVisualLibrary LoadLibrary()
        {
            // A failed load leaves the field null, so each later access retries Resources.Load.
            if (_library == null) _library = Resources.Load<ShowdownVisualLibrary>("ShowdownVisualLibrary");
            return _library;
        }

        private static string RankToken(CardRank rank)
        {
            return rank == CardRank.Ace ? "a"
                : rank == CardRank.Jack ? "j"
                : rank == CardRank.Queen ? "q"
                : rank == CardRank.King ? "k"
                : ((int)rank).ToString();
        }

        private static string SuitToken(CardSuit suit)
        {
            return suit == CardSuit.Clubs ? "c"
                : suit == CardSuit.Diamonds ? "d"
                : suit == CardSuit.Hearts ? "h"
                : suit == CardSuit.Spades ? "s"
                : "x";
        }
    }

    public sealed class ShowdownWidgetDragHandle : UnityEngine.MonoBehaviour, UnityEngine.EventSystems.IBeginDragHandler, UnityEngine.EventSystems.IDragHandler, UnityEngine.EventSystems.IEndDragHandler
    {
        /// <summary>
        /// The rect that is dragged, restored and clamped; every method returns early while it is
        /// null.
        /// </summary>
        private RectTransform _target;
        private Canvas _canvas;
        private string _preferencePrefix;
        private Vector2 _startPointer;
        private Vector2 _startPosition;

        /// <summary>
        /// Call once after adding the component. A blank prefix turns off saving and restoring, and
        /// any saved position is applied at once.
        /// </summary>
        public void Configure(RectTransform target, string preferencePrefix)
        {
            _target = target;
            _preferencePrefix = preferencePrefix ?? string.Empty;
            _canvas = target != null ? target.GetComponentInParent<Canvas>() : null;
            RestorePosition();
        }

        public void OnBeginDrag(UnityEngine.EventSystems.PointerEventData eventData)
        {
            if (_target == null) return;
            _canvas = _target.GetComponentInParent<Canvas>();
            // Records the press point in the parent's local space; OnDrag measures movement from
            // this point, so the widget keeps its offset under the pointer.
            RectTransformUtility.ScreenPointToLocalPointInRectangle(_target.parent as RectTransform, eventData.position, eventData.pressEventCamera, out _startPointer);
            _startPosition = _target.anchoredPosition;
            // Moving the rect to the end of its parent's children draws it above its siblings
            // while dragging.
            _target.SetAsLastSibling();
        }

        public void OnDrag(UnityEngine.EventSystems.PointerEventData eventData)
        {
            if (_target == null) return;
            // While the mobile layout flag is set, drag movement is ignored, but OnEndDrag still
            // saves the current position.
            if (ShowdownMobileLayout.SuppressPointerActions) return;
            RectTransformUtility.ScreenPointToLocalPointInRectangle(_target.parent as RectTransform, eventData.position, eventData.pressEventCamera, out Vector2 current);
            // Start position plus pointer delta: a start of (100, 50) and a pointer moved by (30,
            // -10) gives (130, 40) before clamping.
            _target.anchoredPosition = _startPosition + (current - _startPointer);
            ClampInsideParent();
        }

        /// <summary>
        /// The position is saved only when a drag ends, not on every drag frame.
        /// </summary>
        public void OnEndDrag(UnityEngine.EventSystems.PointerEventData eventData) => SavePosition();

        public void RestorePosition()
        {
            if (_target == null || string.IsNullOrWhiteSpace(_preferencePrefix)) return;
            string xKey = _preferencePrefix + ".X";
            string yKey = _preferencePrefix + ".Y";
            // Restores only when both axes were saved; the result is clamped because the parent
            // may have changed size since it was stored.
            if (PlayerPrefs.HasKey(xKey) && PlayerPrefs.HasKey(yKey))
            {
                _target.anchoredPosition = new Vector2(PlayerPrefs.GetFloat(xKey), PlayerPrefs.GetFloat(yKey));
                ClampInsideParent();
            }
        }

        public void SavePosition()
        {
            if (_target == null || string.IsNullOrWhiteSpace(_preferencePrefix)) return;
            PlayerPrefs.SetFloat(_preferencePrefix + ".X", _target.anchoredPosition.x);
            PlayerPrefs.SetFloat(_preferencePrefix + ".Y", _target.anchoredPosition.y);
            // Writes the prefs to storage right away instead of waiting for the app to exit.
            PlayerPrefs.Save();
        }

        private void ClampInsideParent()
        {
            RectTransform parent = _target != null ? _target.parent as RectTransform : null;
            if (parent == null) return;

            // Bounds of the target in the parent's local space, compared against the parent rect
            // inset by an 8-unit margin.
            Bounds bounds = RectTransformUtility.CalculateRelativeRectTransformBounds(parent, _target);
            Rect parentRect = parent.rect;
            const float margin = 8f;
            Vector2 correction = Vector2.zero;
            // With parent xMin -500 and bounds.min.x -520, the shift is (-500 + 8) - (-520) = 28.
            // Only one edge per axis is corrected, so a target wider than the inset parent is
            // aligned to its left edge, and likewise to its bottom edge vertically.
            if (bounds.min.x < parentRect.xMin + margin) correction.x += (parentRect.xMin + margin) - bounds.min.x;
            else if (bounds.max.x > parentRect.xMax - margin) correction.x -= bounds.max.x - (parentRect.xMax - margin);
            if (bounds.min.y < parentRect.yMin + margin) correction.y += (parentRect.yMin + margin) - bounds.min.y;
            else if (bounds.max.y > parentRect.yMax - margin) correction.y -= bounds.max.y - (parentRect.yMax - margin);
            _target.anchoredPosition += correction;
        }
    }
}
