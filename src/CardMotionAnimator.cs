using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace Showdown31
{
    /// <summary>
    /// Flies temporary cards across the table and keeps track of every transient card object (cards
    /// in flight and drag ghosts), so that ClearAll can remove them when the table is interrupted.
    /// </summary>
    public static class CardMotionAnimator
    {
        private static readonly Vector2 DefaultSize = new Vector2(95f, 135f);
        private static readonly List<GameObject> _transients = new List<GameObject>();

        /// <summary>
        /// Shows the face of card, or else the back backKey (null for the selected back), moving
        /// from one rect to the other over duration unscaled seconds, then destroys it. Without a
        /// size the card takes the size of a card view at either end. A null canvas is looked up
        /// from the source; without one there is nothing to draw and the move ends at once.
        /// </summary>
        public static IEnumerator Move(Canvas canvas, RectTransform from, RectTransform to, Card? card, string backKey, float duration, Vector2? size = null)
        {
            if (from == null || to == null)
            {
                yield break;
            }

            if (canvas == null)
            {
                canvas = from.GetComponentInParent<Canvas>();
                if (canvas == null)
                {
                    yield break;
                }
            }

            Vector2 cardSize = size ?? (from.GetComponent<CardView>() != null
                ? from.rect.size
                : to.GetComponent<CardView>() != null ? to.rect.size : DefaultSize);
            CardView view = CardView.Create(canvas.transform, cardSize, "Moving Card");
            if (card.HasValue)
            {
                view.ShowCard(card.Value, false);
            }
            else
            {
                view.ShowBack(backKey);
            }

            GameObject flying = view.gameObject;
            // The flying card must not catch clicks or drops meant for the table under it.
            flying.AddComponent<CanvasGroup>().blocksRaycasts = false;
            flying.transform.SetAsLastSibling();
            RegisterTransient(flying);

            Vector3 start = from.position;
            float elapsed = 0f;
            flying.transform.position = start;
            while (elapsed < duration)
            {
                yield return null;
                // ClearAll or a destroyed end point stops the flight where it is.
                if (flying == null || to == null)
                {
                    yield break;
                }

                elapsed += Time.unscaledDeltaTime;
                float t = Mathf.SmoothStep(0f, 1f, duration <= 0f ? 1f : Mathf.Clamp01(elapsed / duration));
                flying.transform.position = Vector3.Lerp(start, to.position, t);
            }

            if (flying != null)
            {
                UnregisterTransient(flying);
                Object.Destroy(flying);
            }
        }

        /// <summary>
        /// Destroys every card in flight and every registered transient. A Move whose card was
        /// destroyed this way ends on its next step.
        /// </summary>
        public static void ClearAll()
        {
            foreach (GameObject transient in _transients)
            {
                if (transient != null)
                {
                    Object.Destroy(transient);
                }
            }

            _transients.Clear();
        }

        public static void RegisterTransient(GameObject go)
        {
            if (go != null && !_transients.Contains(go))
            {
                _transients.Add(go);
            }
        }

        public static void UnregisterTransient(GameObject go)
        {
            _transients.Remove(go);
        }
    }
}
