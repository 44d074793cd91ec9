/*
 * Keeps a local mirror of Steam achievements and stats and pushes changes to Steam. Initialize
 * builds the mirror from name arrays whose order must match the n.EAchievement and
 * n.EAchievementStat enums, because every accessor indexes by the enum cast to int. It then
 * registers callbacks and requests the current values. OnUserStatsReceived fills the mirror and
 * raises m_StatsReceived, which StoreStats waits for, while refused requests and stores retry
 * every half second from a coroutine. If a stat named StatsVersion differs from the expected
 * version, the version handler runs, the stat is overwritten and the stats are fetched again.
 */
using Steamworks;
using System.Collections;
using UnityEngine;

public static partial class SteamStats
{
    /// <summary>
    /// Local copy of one achievement. Unlocked spares repeat Steam calls, and DisplayName and
    /// Description are filled from Steam once stats arrive.
    /// </summary>
    private class AchievementInfo
    {
        public string ApiName;

        public string DisplayName;

        public string Description;

        public bool Unlocked;

        public AchievementInfo(string apiName, string displayName = "", string description = "")
        {
            ApiName = apiName;
            DisplayName = displayName;
            Description = description;
            Unlocked = false;
        }
    }

    /// <summary>
    /// Integer and Float stats are set directly. Average stats go through UpdateAvgRateStat, and
    /// the resulting average is read back.
    /// </summary>
    public enum StatType
    {
        Integer,
        Float,
        Average,
    }

    /// <summary>
    /// Called with the stats version that Steam had, when it differs from the one given to Initialize.
    /// </summary>
    public delegate void StatsVersionHandler(int oldVersion);

    private partial class StatInfo
    {
        /// <summary>
        /// Kind picks which value field is live: IntValue for Integer, and FloatValue for Float and
        /// for the read-back average of Average. SessionCount and SessionLength are the inputs of
        /// Average.
        /// </summary>
        public StatType Kind;

        public string StatName;

        public int IntValue;

        public float FloatValue;

        public float SessionCount;

        public float SessionLength;

        public StatInfo(string statName, StatType kind)
        {
            StatName = statName;
            Kind = kind;
        }
    }

    private static StatsVersionHandler m_VersionHandler;

    /// <summary>
    /// Compared with the game id of each incoming callback, so results for other apps are ignored.
    /// </summary>
    private static CGameID m_GameID;

    private static Callback<UserStatsReceived_t> m_StatsReceivedCallback;

    private static Callback<UserStatsStored_t> m_StatsStoredCallback;

    private static Callback<UserAchievementStored_t> m_AchievementStoredCallback;

    private static int m_StatsVersion;

    /// <summary>
    /// False until Steam's values arrive; StoreStats does nothing while it is false.
    /// </summary>
    private static bool m_StatsReceived;

    /// <summary>
    /// This flag and the next are true while their retry coroutine runs, so at most one coroutine
    /// of each kind exists.
    /// </summary>
    private static bool m_StoreRetrying;

    private static bool m_RequestRetrying;

    private static AchievementInfo[] m_Achievements;

    private static StatInfo[] m_Stats;

    /// <summary>
    /// statTypes needs at least as many entries as statNames. The arrays are built even without
    /// Steam, but the callbacks and the request happen only when Steam is up. A statsVersion of 0
    /// turns the version check off.
    /// </summary>
    public static void Initialize(int statsVersion, string[] achievementNames, string[] statNames, StatType[] statTypes, StatsVersionHandler versionHandler = null)
    {
        m_StatsVersion = statsVersion;
        m_VersionHandler = versionHandler;
        if (achievementNames != null)
        {
            m_Achievements = new AchievementInfo[achievementNames.Length];
            for (int i = 0; i < achievementNames.Length; i++)
            {
                m_Achievements[i] = new AchievementInfo(achievementNames[i]);
            }
        }

        if (statNames != null)
        {
            m_Stats = new StatInfo[statNames.Length];
            for (int j = 0; j < statNames.Length; j++)
            {
                m_Stats[j] = new StatInfo(statNames[j], statTypes[j]);
            }
        }

        if (!SteamManager.Initialized)
        {
            return;
        }

        m_GameID = new CGameID(SteamUtils.GetAppID());
        m_StatsReceivedCallback = Callback<UserStatsReceived_t>.Create(OnUserStatsReceived);
        m_StatsStoredCallback = Callback<UserStatsStored_t>.Create(OnUserStatsStored);
        m_AchievementStoredCallback = Callback<UserAchievementStored_t>.Create(OnAchievementStored);
        DebugAssert.Assert(m_StatsReceivedCallback != null && m_StatsStoredCallback != null && m_AchievementStoredCallback != null, "Wohoh!");
        m_StatsReceived = false;
        RequestStats();
    }

    /// <summary>
    /// Skipped once stats are received or while a retry runs; a refused request starts a coroutine
    /// that retries it.
    /// </summary>
    public static void RequestStats()
    {
        if (m_StatsReceived || m_RequestRetrying)
        {
            return;
        }

        if (!SteamUserStats.RequestCurrentStats())
        {
            m_RequestRetrying = true;
            GameUtils.CoroutineHost.StartCoroutine(RetryRequestStats());
        }
    }

    /// <summary>
    /// Waits half a second before each attempt and loops until RequestCurrentStats succeeds. It
    /// then clears the flag so RequestStats can run again.
    /// </summary>
    public static IEnumerator RetryRequestStats()
    {
        do
        {
            yield return new WaitForSeconds(0.5f);
        }
        while (!SteamUserStats.RequestCurrentStats());

        m_RequestRetrying = false;
    }

    /// <summary>
    /// Does nothing before stats arrive or while a retry is pending; a refused store starts
    /// RetryStoreStats.
    /// </summary>
    public static void StoreStats()
    {
        if (!m_StatsReceived || m_StoreRetrying)
        {
            return;
        }

        if (!SteamUserStats.StoreStats())
        {
            m_StoreRetrying = true;
            GameUtils.CoroutineHost.StartCoroutine(RetryStoreStats());
        }
    }

    public static IEnumerator RetryStoreStats()
    {
        do
        {
            yield return new WaitForSeconds(0.5f);
        }
        while (!SteamUserStats.StoreStats());

        m_StoreRetrying = false;
    }

    /// <summary>
    /// Acts only when the local flag says locked, so repeated unlocks make no Steam calls; the
    /// change is stored through StoreStats.
    /// </summary>
    public static void UnlockAchievement(n.EAchievement achievement)
    {
        if (SteamManager.Initialized && m_Achievements != null)
        {
            AchievementInfo info = m_Achievements[(int)achievement];
            if (!info.Unlocked)
            {
                info.Unlocked = true;
                SteamUserStats.SetAchievement(info.ApiName);
                StoreStats();
            }
        }
    }

    /// <summary>
    /// Works like UnlockAchievement in reverse: it clears only an achievement that the local flag
    /// marks as unlocked.
    /// </summary>
    public static void LockAchievement(n.EAchievement achievement)
    {
        if (SteamManager.Initialized && m_Achievements != null)
        {
            AchievementInfo info = m_Achievements[(int)achievement];
            if (info.Unlocked)
            {
                info.Unlocked = false;
                SteamUserStats.ClearAchievement(info.ApiName);
                StoreStats();
            }
        }
    }

    /// <summary>
    /// Sends the locally held value to Steam without changing it. For Average it resends the
    /// session inputs and reads back the new average.
    /// </summary>
    public static void UpdateStat(n.EAchievementStat stat, bool store)
    {
        if (SteamManager.Initialized && m_Stats != null)
        {
            StatInfo info = m_Stats[(int)stat];
            switch (info.Kind)
            {
                case StatType.Integer:
                    SteamUserStats.SetStat(info.StatName, info.IntValue);
                    break;
                case StatType.Float:
                    SteamUserStats.SetStat(info.StatName, info.FloatValue);
                    break;
                case StatType.Average:
                    SteamUserStats.UpdateAvgRateStat(info.StatName, info.SessionCount, info.SessionLength);
                    SteamUserStats.GetStat(info.StatName, out info.FloatValue);
                    break;
            }

            if (store)
            {
                StoreStats();
            }
        }
    }

    /// <summary>
    /// Returns the cached value, not a fresh read from Steam. It gives 0 when Steam is off, stats
    /// are not set up, or the stat is not Integer.
    /// </summary>
    public static int GetIntStat(n.EAchievementStat stat)
    {
        if (SteamManager.Initialized && m_Stats != null)
        {
            StatInfo info = m_Stats[(int)stat];
            switch (info.Kind)
            {
                case StatType.Integer:
                    return info.IntValue;
                default:
                    Debug.LogError("Warning: Stat " + stat + " isn't Integer!");
                    break;
            }
        }

        return 0;
    }

    /// <summary>
    /// Unlike the achievement methods, this setter and the ones below store through
    /// SteamUserStats.StoreStats directly, so they skip the received check and the retry.
    /// </summary>
    public static void SetIntStat(n.EAchievementStat stat, int value, bool store = true)
    {
        if (SteamManager.Initialized && m_Stats != null)
        {
            StatInfo info = m_Stats[(int)stat];
            switch (info.Kind)
            {
                case StatType.Integer:
                    info.IntValue = value;
                    SteamUserStats.SetStat(info.StatName, info.IntValue);
                    break;
                default:
                    Debug.LogError("Warning: Stat " + stat + " isn't Integer!");
                    break;
            }

            if (store)
            {
                SteamUserStats.StoreStats();
            }
        }
    }

    public static void SetFloatStat(n.EAchievementStat stat, float value, bool store = true)
    {
        if (SteamManager.Initialized && m_Stats != null)
        {
            StatInfo info = m_Stats[(int)stat];
            switch (info.Kind)
            {
                default:
                    Debug.LogError("Warning: Stat " + stat + " isn't Float!");
                    break;
                case StatType.Float:
                    info.FloatValue = value;
                    SteamUserStats.SetStat(info.StatName, info.FloatValue);
                    break;
            }

            if (store)
            {
                SteamUserStats.StoreStats();
            }
        }
    }

    public static void SetAverageStat(n.EAchievementStat stat, float sessionCount, float sessionLength, bool store = true)
    {
        if (SteamManager.Initialized && m_Stats != null)
        {
            StatInfo info = m_Stats[(int)stat];
            switch (info.Kind)
            {
                default:
                    Debug.LogError("Warning: Stat " + stat + " isn't Average!");
                    break;
                case StatType.Average:
                    info.SessionCount = sessionCount;
                    info.SessionLength = sessionLength;
                    SteamUserStats.UpdateAvgRateStat(info.StatName, info.SessionCount, info.SessionLength);
                    // Steam computes the average rate; reading it back keeps FloatValue equal to
                    // Steam's result.
                    SteamUserStats.GetStat(info.StatName, out info.FloatValue);
                    break;
            }

            if (store)
            {
                SteamUserStats.StoreStats();
            }
        }
    }

    /// <summary>
    /// Only raises the value. With 10 cached, 7 changes nothing and 12 becomes the new value; the
    /// store still runs either way.
    /// </summary>
    public static void MaxIntStat(n.EAchievementStat stat, int value, bool store = true)
    {
        if (SteamManager.Initialized && m_Stats != null)
        {
            StatInfo info = m_Stats[(int)stat];
            switch (info.Kind)
            {
                case StatType.Integer:
                    if (value > info.IntValue)
                    {
                        info.IntValue = value;
                        SteamUserStats.SetStat(info.StatName, value);
                    }

                    break;
                default:
                    Debug.LogError("Warning: Stat " + stat + " isn't Integer!");
                    break;
            }

            if (store)
            {
                SteamUserStats.StoreStats();
            }
        }
    }

    /// <summary>
    /// Adds amount unless the sum wraps past the int range. The sum is undone when previous and
    /// amount sit on the same side of zero (positive versus zero-or-negative) but the result does
    /// not. Example: 2147483647 plus 1 wraps negative, so the value stays 2147483647 and nothing is
    /// sent, while 5 plus -5 gives 0 and is sent. The store runs even after an undo.
    /// </summary>
    public static void AddIntStat(n.EAchievementStat stat, int amount = 1, bool store = true)
    {
        if (SteamManager.Initialized && m_Stats != null)
        {
            StatInfo info = m_Stats[(int)stat];
            switch (info.Kind)
            {
                case StatType.Integer:
                    int previous = info.IntValue;
                    info.IntValue += amount;
                    if (!(previous > 0 ^ amount > 0) && (previous > 0 ^ info.IntValue > 0))
                    {
                        info.IntValue -= amount;
                    }
                    else
                    {
                        SteamUserStats.SetStat(info.StatName, info.IntValue);
                    }

                    break;
                default:
                    Debug.LogError("Warning: Stat " + stat + " isn't Integer!");
                    break;
            }

            if (store)
            {
                SteamUserStats.StoreStats();
            }
        }
    }

    public static void AddFloatStat(n.EAchievementStat stat, float amount, bool store = true)
    {
        if (SteamManager.Initialized && m_Stats != null)
        {
            StatInfo info = m_Stats[(int)stat];
            switch (info.Kind)
            {
                default:
                    Debug.LogError("Warning: Stat " + stat + " isn't Float!");
                    break;
                case StatType.Float:
                    info.FloatValue += amount;
                    SteamUserStats.SetStat(info.StatName, info.FloatValue);
                    break;
            }

            if (store)
            {
                SteamUserStats.StoreStats();
            }
        }
    }

    /// <summary>
    /// Public; OnUserStatsStored also calls it with a made-up OK result to reload values. Results
    /// for other games or with errors return early and leave m_StatsReceived as it was.
    /// </summary>
    public static void OnUserStatsReceived(UserStatsReceived_t received)
    {
        if (!SteamManager.Initialized)
        {
            return;
        }

        if ((ulong)m_GameID != received.m_nGameID)
        {
            return;
        }

        if (received.m_eResult != EResult.k_EResultOK)
        {
            Debug.Log("RequestStats - failed, " + received.m_eResult);
            return;
        }

        int versionIndex = -1;
        int oldVersion = -1;
        Debug.Log("Received stats and achievements from Steam\n");
        m_StatsReceived = true;
        // A missing achievement list is treated as empty. Achievements Steam does not know only
        // log a warning.
        AchievementInfo[] achievements = m_Achievements ?? new AchievementInfo[0];
        foreach (AchievementInfo achievement in achievements)
        {
            bool found = SteamUserStats.GetAchievement(achievement.ApiName, out achievement.Unlocked);
            if (found)
            {
                achievement.DisplayName = SteamUserStats.GetAchievementDisplayAttribute(achievement.ApiName.ToString(), "name");
                achievement.Description = SteamUserStats.GetAchievementDisplayAttribute(achievement.ApiName.ToString(), "desc");
            }
            else
            {
                Debug.LogWarning("SteamUserStats.GetAchievement failed for Achievement " + achievement.ApiName + "\nIs it registered in the Steam Partner site?");
            }
        }

        for (int j = 0; j < m_Stats.Length; j++)
        {
            StatInfo info = m_Stats[j];
            switch (info.Kind)
            {
                case StatType.Integer:
                    {
                        SteamUserStats.GetStat(info.StatName, out info.IntValue);
                        // Only an Integer stat named exactly StatsVersion is checked. Example:
                        // Initialize with version 3 while Steam holds 2 records oldVersion 2 and
                        // that stat's index.
                        if (m_StatsVersion != 0 && info.StatName == "StatsVersion" && info.IntValue != m_StatsVersion)
                        {
                            oldVersion = info.IntValue;
                            versionIndex = j;
                        }

                        break;
                    }
                default:
                    SteamUserStats.GetStat(info.StatName, out info.FloatValue);
                    break;
            }
        }

        // The handler sees the old version first. Then the expected version is written and stored,
        // m_StatsReceived is cleared and the stats are requested again. The index is cast to
        // n.EAchievementStat, which matches because the arrays follow the enum order.
        if (versionIndex >= 0)
        {
            if (m_VersionHandler != null)
            {
                m_VersionHandler(oldVersion);
            }

            SetIntStat((n.EAchievementStat)versionIndex, m_StatsVersion);
            m_StatsReceived = false;
            RequestStats();
        }
    }

    private static void OnUserStatsStored(UserStatsStored_t stored)
    {
        if ((ulong)m_GameID != stored.m_nGameID)
        {
            return;
        }

        // InvalidParam means Steam rejected some values; running the received handler again
        // reloads the mirror from Steam's current values.
        if (stored.m_eResult == EResult.k_EResultOK)
        {
            return;
        }

        if (stored.m_eResult == EResult.k_EResultInvalidParam)
        {
            Debug.Log("StoreStats - some failed to validate");
            UserStatsReceived_t inCallbackResult = default(UserStatsReceived_t);
            inCallbackResult.m_eResult = EResult.k_EResultOK;
            inCallbackResult.m_nGameID = (ulong)m_GameID;
            OnUserStatsReceived(inCallbackResult);
        }
        else
        {
            Debug.Log("StoreStats - failed, " + stored.m_eResult);
        }
    }

    private static void OnAchievementStored(UserAchievementStored_t stored)
    {
        if ((ulong)m_GameID == stored.m_nGameID)
        {
            // A max progress of 0 is logged as a full unlock, and anything else as progress.
            if (stored.m_nMaxProgress == 0)
            {
                Debug.Log("Achievement '" + stored.m_rgchAchievementName + "' unlocked!");
            }
            else
            {
                Debug.Log("Achievement '" + stored.m_rgchAchievementName + "' progress callback, (" + stored.m_nCurProgress + "," + stored.m_nMaxProgress + ")");
            }
        }
    }
}
