// Stand-in for Steamworks.NET: the Steam client is a host program and is not rebuilt. This stand-in "client" runs
// in the process and is an app store's: by default the game is not owned (the client asks to relaunch it, Init
// fails, licence and ticket questions are refused); only a test's own call (SteamAPI.Owned) makes it owned. Owned,
// it keeps the stats and achievements that the game sets, finds workshop items as the numbered sub-folders of the
// folder named by the STEAM_WORKSHOP_FOLDER environment setting, and delivers callbacks through RunCallbacks.
using System;
using System.Collections.Generic;
using System.IO;

namespace Steamworks
{
    public sealed class Callback<T>
    {
        readonly Action<T> m_Handler;
        Callback(Action<T> handler) { m_Handler = handler; }

        public static Callback<T> Create(Action<T> func)
        {
            Callback<T> callback = new Callback<T>(func);
            SteamAPI.s_Listeners.Add(payload => { if (payload is T t) callback.m_Handler(t); });
            return callback;
        }
    }

    public sealed class CallResult<T>
    {
        readonly Action<T, bool> m_Handler;
        ulong m_Call;
        CallResult(Action<T, bool> handler) { m_Handler = handler; }

        public static CallResult<T> Create(Action<T, bool> func = null) { return new CallResult<T>(func); }

        /// <summary>Waits for the result of that call; it comes with RunCallbacks.</summary>
        public void Set(SteamAPICall_t hAPICall)
        {
            m_Call = hAPICall.m_SteamAPICall;
            SteamAPI.s_CallResults[m_Call] = payload => { if (payload is T t) m_Handler?.Invoke(t, false); };
        }
    }

    public static class SteamAPI
    {
        internal static readonly List<Action<object>> s_Listeners = new List<Action<object>>();
        internal static readonly Dictionary<ulong, Action<object>> s_CallResults = new Dictionary<ulong, Action<object>>();
        static readonly Queue<object> s_Pending = new Queue<object>();
        static readonly Queue<(ulong call, object payload)> s_PendingResults = new Queue<(ulong, object)>();
        static ulong s_NextCall = 1;
        internal static bool s_Running;

        /// <summary>Whether the user owns the game: false unless a test sets it.</summary>
        internal static bool Owned;

        /// <summary>A game that is not owned is relaunched through the client (which refuses it).</summary>
        public static bool RestartAppIfNecessary(AppId_t unOwnAppID) { return !Owned; }

        public static bool Init()
        {
            s_Running = Owned;
            return Owned;
        }

        public static void Shutdown()
        {
            s_Running = false;
            s_Listeners.Clear();
            s_CallResults.Clear();
            s_Pending.Clear();
            s_PendingResults.Clear();
        }

        public static void RunCallbacks()
        {
            while (s_Pending.Count > 0)
            {
                object payload = s_Pending.Dequeue();
                foreach (Action<object> listener in s_Listeners.ToArray())
                    listener(payload);
            }
            while (s_PendingResults.Count > 0)
            {
                (ulong call, object payload) = s_PendingResults.Dequeue();
                if (s_CallResults.TryGetValue(call, out Action<object> handler))
                {
                    s_CallResults.Remove(call);
                    handler(payload);
                }
            }
        }

        internal static void Post(object payload) { s_Pending.Enqueue(payload); }

        internal static SteamAPICall_t PostResult(object payload)
        {
            ulong call = s_NextCall++;
            s_PendingResults.Enqueue((call, payload));
            return new SteamAPICall_t(call);
        }
    }

    public static class Packsize
    {
        public static bool Test() { return true; }
    }

    public static class DllCheck
    {
        public static bool Test() { return true; }
    }

    public static class SteamClient
    {
        internal static SteamAPIWarningMessageHook_t s_WarningHook;
        public static void SetWarningMessageHook(SteamAPIWarningMessageHook_t pFunction) { s_WarningHook = pFunction; }
    }

    public static class SteamUtils
    {
        /// <summary>The app id the game was started with: the SteamAppId environment setting, as the client reads it.</summary>
        public static AppId_t GetAppID()
        {
            uint.TryParse(Environment.GetEnvironmentVariable("SteamAppId"), out uint id);
            return new AppId_t(id);
        }
    }

    public static class SteamApps
    {
        public static string GetCurrentGameLanguage() { return "english"; }
    }

    public static class SteamUser
    {
        static readonly CSteamID s_User = new CSteamID(76561197960265729UL);
        static uint s_NextTicket = 1;

        public static CSteamID GetSteamID() { return s_User; }

        public static EUserHasLicenseForAppResult UserHasLicenseForApp(CSteamID steamID, AppId_t appID) { return SteamAPI.Owned ? EUserHasLicenseForAppResult.k_EUserHasLicenseResultHasLicense : EUserHasLicenseForAppResult.k_EUserHasLicenseResultDoesNotHaveLicense; }

        public static HAuthTicket GetAuthSessionTicket(byte[] pTicket, int cbMaxTicket, out uint pcbTicket)
        {
            uint id = s_NextTicket++;
            byte[] ticket = BitConverter.GetBytes((ulong)id << 32 | (uint)s_User.m_SteamID);
            pcbTicket = (uint)Math.Min(ticket.Length, cbMaxTicket);
            Array.Copy(ticket, pTicket, pcbTicket);
            return new HAuthTicket(id);
        }

        /// <summary>The ticket is checked and the answer comes as a callback: OK when owned, else no licence.</summary>
        public static EBeginAuthSessionResult BeginAuthSession(byte[] pAuthTicket, int cbAuthTicket, CSteamID steamID)
        {
            if (cbAuthTicket < 8)
                return EBeginAuthSessionResult.k_EBeginAuthSessionResultInvalidTicket;
            SteamAPI.Post(new ValidateAuthTicketResponse_t { m_SteamID = steamID, m_OwnerSteamID = steamID, m_eAuthSessionResponse = SteamAPI.Owned ? EAuthSessionResponse.k_EAuthSessionResponseOK : EAuthSessionResponse.k_EAuthSessionResponseNoLicenseOrExpired });
            return EBeginAuthSessionResult.k_EBeginAuthSessionResultOK;
        }

        public static void CancelAuthTicket(HAuthTicket hAuthTicket) {}

        public static void EndAuthSession(CSteamID steamID) {}
    }

    public static class SteamUserStats
    {
        static readonly Dictionary<string, int> s_Ints = new Dictionary<string, int>();
        static readonly Dictionary<string, float> s_Floats = new Dictionary<string, float>();
        static readonly Dictionary<string, bool> s_Achievements = new Dictionary<string, bool>();

        public static bool RequestCurrentStats()
        {
            if (!SteamAPI.s_Running)
                return false;
            SteamAPI.Post(new UserStatsReceived_t { m_nGameID = SteamUtils.GetAppID().m_AppId, m_eResult = EResult.k_EResultOK, m_steamIDUser = SteamUser.GetSteamID() });
            return true;
        }

        public static bool StoreStats()
        {
            if (!SteamAPI.s_Running)
                return false;
            SteamAPI.Post(new UserStatsStored_t { m_nGameID = SteamUtils.GetAppID().m_AppId, m_eResult = EResult.k_EResultOK });
            return true;
        }

        public static bool SetAchievement(string pchName)
        {
            s_Achievements[pchName] = true;
            SteamAPI.Post(new UserAchievementStored_t { m_nGameID = SteamUtils.GetAppID().m_AppId, m_rgchAchievementName = pchName });
            return true;
        }

        public static bool ClearAchievement(string pchName) { s_Achievements[pchName] = false; return true; }
        public static bool GetAchievement(string pchName, out bool pbAchieved) { pbAchieved = s_Achievements.TryGetValue(pchName, out bool v) && v; return true; }
        public static string GetAchievementDisplayAttribute(string pchName, string pchKey) { return pchKey == "name" ? pchName : ""; }

        public static bool SetStat(string pchName, int nData) { s_Ints[pchName] = nData; return true; }
        public static bool SetStat(string pchName, float fData) { s_Floats[pchName] = fData; return true; }
        public static bool GetStat(string pchName, out int pData) { s_Ints.TryGetValue(pchName, out pData); return true; }
        public static bool GetStat(string pchName, out float pData) { s_Floats.TryGetValue(pchName, out pData); return true; }

        /// <summary>An average rate: the count per session length, as the client keeps it.</summary>
        public static bool UpdateAvgRateStat(string pchName, float flCountThisSession, double dSessionLength)
        {
            s_Floats[pchName] = dSessionLength > 0 ? (float)(flCountThisSession / dSessionLength) : 0f;
            return true;
        }
    }

    public static class SteamUGC
    {
        static readonly Dictionary<ulong, PublishedFileId_t[]> s_Queries = new Dictionary<ulong, PublishedFileId_t[]>();
        static ulong s_NextQuery = 1;

        /// <summary>The subscribed items: numbered sub-folders of the STEAM_WORKSHOP_FOLDER folder.</summary>
        static List<string> Items()
        {
            List<string> items = new List<string>();
            string root = Environment.GetEnvironmentVariable("STEAM_WORKSHOP_FOLDER");
            if (!string.IsNullOrEmpty(root) && Directory.Exists(root))
                foreach (string folder in Directory.GetDirectories(root))
                    if (ulong.TryParse(Path.GetFileName(folder), out _))
                        items.Add(folder);
            items.Sort(StringComparer.Ordinal);
            return items;
        }

        static string Folder(PublishedFileId_t id) { return Items().Find(f => Path.GetFileName(f) == id.ToString()); }

        public static uint GetNumSubscribedItems() { return (uint)Items().Count; }

        public static uint GetSubscribedItems(PublishedFileId_t[] pvecPublishedFileID, uint cMaxEntries)
        {
            List<string> items = Items();
            uint count = Math.Min(cMaxEntries, (uint)items.Count);
            for (int i = 0; i < count; i++)
                pvecPublishedFileID[i] = new PublishedFileId_t(ulong.Parse(Path.GetFileName(items[i])));
            return count;
        }

        public static uint GetItemState(PublishedFileId_t nPublishedFileID)
        {
            return Folder(nPublishedFileID) != null ? (uint)(EItemState.k_EItemStateSubscribed | EItemState.k_EItemStateInstalled) : 0u;
        }

        public static bool GetItemInstallInfo(PublishedFileId_t nPublishedFileID, out ulong punSizeOnDisk, out string pchFolder, uint cchFolderSize, out uint punTimeStamp)
        {
            pchFolder = Folder(nPublishedFileID);
            punSizeOnDisk = 0;
            punTimeStamp = 0;
            if (pchFolder == null)
                return false;
            foreach (string file in Directory.GetFiles(pchFolder, "*", SearchOption.AllDirectories))
                punSizeOnDisk += (ulong)new FileInfo(file).Length;
            punTimeStamp = (uint)new DateTimeOffset(Directory.GetLastWriteTimeUtc(pchFolder)).ToUnixTimeSeconds();
            return true;
        }

        public static bool GetItemDownloadInfo(PublishedFileId_t nPublishedFileID, out ulong punBytesDownloaded, out ulong punBytesTotal)
        {
            bool found = GetItemInstallInfo(nPublishedFileID, out punBytesTotal, out _, 0, out _);
            punBytesDownloaded = punBytesTotal;
            return found;
        }

        public static UGCQueryHandle_t CreateQueryUGCDetailsRequest(PublishedFileId_t[] pvecPublishedFileID, uint unNumPublishedFileIDs)
        {
            ulong handle = s_NextQuery++;
            s_Queries[handle] = pvecPublishedFileID.AsSpan(0, (int)unNumPublishedFileIDs).ToArray();
            return new UGCQueryHandle_t(handle);
        }

        public static bool SetReturnKeyValueTags(UGCQueryHandle_t handle, bool bReturnKeyValueTags) { return s_Queries.ContainsKey(handle.m_UGCQueryHandle); }

        public static SteamAPICall_t SendQueryUGCRequest(UGCQueryHandle_t handle)
        {
            bool known = s_Queries.TryGetValue(handle.m_UGCQueryHandle, out PublishedFileId_t[] ids);
            return SteamAPI.PostResult(new SteamUGCQueryCompleted_t
            {
                m_handle = handle,
                m_eResult = known ? EResult.k_EResultOK : EResult.k_EResultInvalidParam,
                m_unNumResultsReturned = known ? (uint)ids.Length : 0u,
                m_unTotalMatchingResults = known ? (uint)ids.Length : 0u,
            });
        }

        /// <summary>An item's details: its folder name is its title; it has no description and no tags.</summary>
        public static bool GetQueryUGCResult(UGCQueryHandle_t handle, uint index, out SteamUGCDetails_t pDetails)
        {
            pDetails = new SteamUGCDetails_t();
            if (!s_Queries.TryGetValue(handle.m_UGCQueryHandle, out PublishedFileId_t[] ids) || index >= ids.Length || Folder(ids[index]) == null)
                return false;
            pDetails = new SteamUGCDetails_t { m_nPublishedFileId = ids[index], m_eResult = EResult.k_EResultOK, m_rgchTitle = ids[index].ToString(), m_rgchDescription = "" };
            return true;
        }

        public static uint GetQueryUGCNumKeyValueTags(UGCQueryHandle_t handle, uint index) { return 0; }

        public static bool GetQueryUGCKeyValueTag(UGCQueryHandle_t handle, uint index, uint keyValueTagIndex, out string pchKey, uint cchKeySize, out string pchValue, uint cchValueSize)
        {
            pchKey = pchValue = "";
            return false;
        }

        public static bool ReleaseQueryUGCRequest(UGCQueryHandle_t handle) { return s_Queries.Remove(handle.m_UGCQueryHandle); }
    }
}
