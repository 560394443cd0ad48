using System;
using System.IO;
using UnityEngine;

namespace Showdown31
{
    [Serializable]
    public class LocalStatsData
    {
        public int MatchesPlayed;
        public int MatchesWon;
        public int RoundsPlayed;
        public int PerfectThirtyOnes;
        public int Knocks;
        public int SuccessfulKnocks;
        public int TimesOnHonor;
        public int HighestScore;
    }

    /// <summary>
    /// Offline stats kept on this PC as JSON in local_stats.json under the persistent data path.
    /// </summary>
    public static class LocalStats
    {
        private const string FileName = "local_stats.json";

        private static string FilePath => Path.Combine(Application.persistentDataPath, FileName);

        /// <summary>
        /// A missing or unreadable file gives all-zero stats, never null.
        /// </summary>
        public static LocalStatsData Load()
        {
            try
            {
                if (File.Exists(FilePath))
                {
                    LocalStatsData data = JsonUtility.FromJson<LocalStatsData>(File.ReadAllText(FilePath));
                    if (data != null)
                    {
                        return data;
                    }
                }
            }
            catch (Exception exception)
            {
                Debug.LogWarning("Local stats could not be read: " + exception.Message);
            }

            return new LocalStatsData();
        }

        /// <summary>
        /// A failed write is logged and play goes on.
        /// </summary>
        public static void Save(LocalStatsData data)
        {
            try
            {
                Directory.CreateDirectory(Application.persistentDataPath);
                File.WriteAllText(FilePath, JsonUtility.ToJson(data ?? new LocalStatsData()));
            }
            catch (Exception exception)
            {
                Debug.LogWarning("Local stats could not be saved: " + exception.Message);
            }
        }
    }
}
