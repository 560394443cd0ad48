using System.Collections.Generic;
using UnityEngine;

namespace Showdown31
{
    /// <summary>
    /// Loads the online browser art and rank icons from Resources/Ranked/, e.g. "Buttons/Back
    /// Button 1" or "Ranks/Champion". Found sprites are cached; a missing one gives null.
    /// </summary>
    public static class ShowdownRankedArt
    {
        private const string Root = "Ranked/";
        private static readonly Dictionary<string, Sprite> Cache = new Dictionary<string, Sprite>();

        public static Sprite Load(string path)
        {
            if (string.IsNullOrWhiteSpace(path)) return null;
            if (Cache.TryGetValue(path, out Sprite cached) && cached != null) return cached;
            Sprite sprite = Resources.Load<Sprite>(Root + path);
            if (sprite != null) Cache[path] = sprite;
            return sprite;
        }
    }
}
