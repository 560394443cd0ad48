using System;
using UnityEngine;

namespace Showdown31
{
    public static class ShowdownJson
    {
        /// <summary>
        /// JsonUtility.FromJson that gives null for blank or unreadable text instead of throwing.
        /// </summary>
        public static T Read<T>(string json)
        {
            if (string.IsNullOrWhiteSpace(json)) return default;
            try { return JsonUtility.FromJson<T>(json); }
            catch (Exception) { return default; }
        }
    }
}
