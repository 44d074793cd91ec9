/*
 * Connects the game to Steam: it tracks whether the Steam overlay is open, runs an auth session
 * check on the local user's own ticket, and builds a static list of subscribed Workshop items.
 * OnEnable registers the overlay and ticket-validation callbacks when Steam is up. GetAuthTicket
 * begins an auth session, and the validation callback later closes it through EndAuth.
 * RefreshWorkshopItems fills m_WorkshopItem with install state at once, then sends a details query
 * whose completion, OnQueryCompleted, adds titles and categories and sets m_WorkshopItemInit. The
 * lookup and download-progress methods only read that shared array and return null or zero before
 * it exists.
 */
using Steamworks;
using System;
using System.IO;
using UnityEngine;

public class CSteam : MonoBehaviour
{
    /// <summary>
    /// Static so any code can check whether the Steam overlay is open; only OnOverlayActivated
    /// writes it.
    /// </summary>
    public static bool m_OverlayOn;

    /// <summary>
    /// Held in instance fields so the registrations made in OnEnable stay referenced while the
    /// component lives.
    /// </summary>
    protected Callback<GameOverlayActivated_t> OverlayCallback;

    protected Callback<ValidateAuthTicketResponse_t> AuthTicketCallback;

    /// <summary>
    /// Set by the validation callback for every response, OK or not, so it means a response
    /// arrived.
    /// </summary>
    public static bool m_TicketValidated;

    /// <summary>
    /// Handle of the most recent ticket; a later GetAuthTicket call replaces it, so EndAuth cancels
    /// only the latest one.
    /// </summary>
    private static HAuthTicket m_AuthTicket;

    /// <summary>
    /// Shared list in the order of the subscription query; null until RefreshWorkshopItems finds at
    /// least one subscription.
    /// </summary>
    public static WorkshopItem[] m_WorkshopItem;

    /// <summary>
    /// Becomes true once the list is final: at once when Steam is off or nothing is subscribed,
    /// otherwise when the details query completes, whether it succeeded or failed.
    /// </summary>
    public static bool m_WorkshopItemInit;

    /// <summary>
    /// Created on the first refresh that sends a query and reused by later ones.
    /// </summary>
    private static CallResult<SteamUGCQueryCompleted_t> m_QueryCallResult;

    private void OnEnable()
    {
        // Without Steam no callbacks are registered, so m_OverlayOn and m_TicketValidated keep
        // their current values.
        if (SteamManager.Initialized)
        {
            OverlayCallback = Callback<GameOverlayActivated_t>.Create(OnOverlayActivated);
            AuthTicketCallback = Callback<ValidateAuthTicketResponse_t>.Create(OnValidateAuthTicket);
        }
    }

    private void OnOverlayActivated(GameOverlayActivated_t overlay)
    {
        if (overlay.m_bActive != 0)
        {
            m_OverlayOn = true;
        }
        else
        {
            m_OverlayOn = false;
        }
    }

    private void OnValidateAuthTicket(ValidateAuthTicketResponse_t response)
    {
        CSteamID steamID = SteamUser.GetSteamID();
        m_TicketValidated = true;
        // On OK the log shows whether the user owns CGameSys.m_SteamAppID; otherwise it shows the
        // failure code.
        if (response.m_eAuthSessionResponse == EAuthSessionResponse.k_EAuthSessionResponseOK)
        {
            Debug.LogFormat("Auth CallBack {0} => {1}", new object[] { steamID, SteamUser.UserHasLicenseForApp(steamID, CGameSys.m_SteamAppID) });
        }
        else
        {
            Debug.LogFormat("Auth NoTicket {0} => {1}", new object[] { steamID, response.m_eAuthSessionResponse });
        }

        // Whatever the result, the ticket and session from GetAuthTicket are released, so each
        // validation round ends here.
        EndAuth();
    }

    /// <summary>
    /// Discards the ticket bytes and keeps only the side effects: the auth session and the later
    /// callback.
    /// </summary>
    public static void RequestAuthTicket()
    {
        uint ticketSize;
        GetAuthTicket(out ticketSize);
    }

    /// <summary>
    /// Fills a 2048-byte buffer with a session ticket for the local user and starts an auth session
    /// on it, so Steam later posts ValidateAuthTicketResponse_t to OnValidateAuthTicket. The whole
    /// buffer is returned, and only its first ticketSize bytes are the ticket. When Steam is not
    /// initialized it returns null with ticketSize 0.
    /// </summary>
    public static byte[] GetAuthTicket(out uint ticketSize)
    {
        ticketSize = 0u;
        if (SteamManager.Initialized)
        {
            CSteamID steamID = SteamUser.GetSteamID();
            byte[] ticket = new byte[2048];
            m_AuthTicket = SteamUser.GetAuthSessionTicket(ticket, ticket.Length, out ticketSize);
            // If Steam refuses the session, the ticket is released right away.
            if (SteamUser.BeginAuthSession(ticket, (int)ticketSize, steamID) != EBeginAuthSessionResult.k_EBeginAuthSessionResultOK)
            {
                Debug.LogFormat("Auth Wrong Ticket {0}", new object[] { steamID });
                EndAuth();
            }
            else
            {
                Debug.LogFormat("Auth Direct {0} => {1}", new object[] { steamID, SteamUser.UserHasLicenseForApp(steamID, CGameSys.m_SteamAppID) });
            }

            return ticket;
        }

        return null;
    }

    /// <summary>
    /// Closes what GetAuthTicket opened: it cancels the stored ticket handle and ends the local
    /// user's auth session.
    /// </summary>
    private static void EndAuth()
    {
        SteamUser.CancelAuthTicket(m_AuthTicket);
        SteamUser.EndAuthSession(SteamUser.GetSteamID());
    }

    /// <summary>
    /// Returns how many items were marked Ready, counted before the details query answers. Example:
    /// three subscriptions, two of them installed and one of those holding Desc.ini, give 1, with
    /// kinds Ready, NoDescription and NotInstalled.
    /// </summary>
    public static int RefreshWorkshopItems()
    {
        if (!SteamManager.Initialized)
        {
            m_WorkshopItemInit = true;
            return 0;
        }

        uint numSubscribedItems = SteamUGC.GetNumSubscribedItems();
        if (numSubscribedItems == 0u)
        {
            m_WorkshopItemInit = true;
            return 0;
        }

        // Ids and items share indexes, which OnQueryCompleted relies on when it writes details
        // back.
        PublishedFileId_t[] itemIds = new PublishedFileId_t[numSubscribedItems];
        m_WorkshopItem = new WorkshopItem[numSubscribedItems];
        SteamUGC.GetSubscribedItems(itemIds, (uint)itemIds.Length);
        int readyCount = 0;
        for (int i = 0; (long)((ulong)numSubscribedItems) > (long)i; i++)
        {
            m_WorkshopItem[i] = new WorkshopItem
            {
                ItemId = itemIds[i]
            };
            ulong sizeOnDisk;
            uint timeStamp;
            // Preview receives the install folder path, up to 1024 characters; size and timestamp
            // are not used.
            SteamUGC.GetItemInstallInfo(itemIds[i], out sizeOnDisk, out m_WorkshopItem[i].Preview, 1024u, out timeStamp);
            if (m_WorkshopItem[i].Preview != null)
            {
                // Backslashes become forward slashes so the Desc.ini path built below uses one
                // separator style.
                m_WorkshopItem[i].Preview = m_WorkshopItem[i].Preview.Replace('\\', '/');
                // Each check that passes moves Kind further: NotInstalled, then NoDescription,
                // then Ready. Only Ready items are counted.
                if (m_WorkshopItem[i].IsInstalled())
                {
                    if (ModFile.FileExists(m_WorkshopItem[i].Preview + "/Desc.ini", true))
                    {
                        m_WorkshopItem[i].Kind = WorkshopItem.WorkshopItemKind.Ready;
                        readyCount++;
                    }
                    else
                    {
                        m_WorkshopItem[i].Kind = WorkshopItem.WorkshopItemKind.NoDescription;
                    }
                }
                else
                {
                    m_WorkshopItem[i].Kind = WorkshopItem.WorkshopItemKind.NotInstalled;
                }
            }
            else
            {
                m_WorkshopItem[i].Kind = WorkshopItem.WorkshopItemKind.NotInstalled;
            }
        }

        if (m_QueryCallResult == null)
        {
            m_QueryCallResult = CallResult<SteamUGCQueryCompleted_t>.Create(OnQueryCompleted);
        }

        // The query covers the same id list, with key-value tags included, so the callback can
        // read the Type tag.
        UGCQueryHandle_t queryHandle = SteamUGC.CreateQueryUGCDetailsRequest(itemIds, numSubscribedItems);
        SteamUGC.SetReturnKeyValueTags(queryHandle, true);
        m_QueryCallResult.Set(SteamUGC.SendQueryUGCRequest(queryHandle));
        // Returns before titles and categories arrive; poll m_WorkshopItemInit to know when they
        // are filled.
        return readyCount;
    }

    private static void OnQueryCompleted(SteamUGCQueryCompleted_t result, bool ioFailure)
    {
        // On failure the handle is still released and the init flag is raised, so items keep no
        // Title or Category.
        if (result.m_eResult != EResult.k_EResultOK)
        {
            SteamUGC.ReleaseQueryUGCRequest(result.m_handle);
            m_WorkshopItemInit = true;
            return;
        }

        // The clamp stops a result count larger than the array from indexing past it; result i is
        // written to item i.
        int count = Mathf.Min((int)result.m_unNumResultsReturned, m_WorkshopItem.Length);
        for (uint index = 0u; (long)((ulong)index) < (long)count; index++)
        {
            SteamUGCDetails_t details;
            if (SteamUGC.GetQueryUGCResult(result.m_handle, index, out details))
            {
                m_WorkshopItem[index].Title = details.m_rgchTitle;
                m_WorkshopItem[index].Author = details.m_rgchDescription;
                uint tagCount = SteamUGC.GetQueryUGCNumKeyValueTags(result.m_handle, index);
                for (uint tag = 0u; tag < tagCount; tag++)
                {
                    string key;
                    string value;
                    // The key is read into at most 16 characters and the value into 32. The first
                    // tag keyed Type sets Category and ends the scan.
                    SteamUGC.GetQueryUGCKeyValueTag(result.m_handle, index, tag, out key, 16u, out value, 32u);
                    if (key == "Type")
                    {
                        m_WorkshopItem[index].Category = value;
                        break;
                    }
                }
            }
        }
        SteamUGC.ReleaseQueryUGCRequest(result.m_handle);
        m_WorkshopItemInit = true;
    }

    /// <summary>
    /// Works in two passes: it counts matching items whose IsReady is true, then copies them in
    /// order. It returns an empty array when none match and null before any refresh filled the
    /// list. A null type matches only items whose Category is still null.
    /// </summary>
    public static WorkshopItem[] GetWorkshopItemsByType(string type)
    {
        if (m_WorkshopItem == null)
        {
            return null;
        }

        int count = 0;
        for (int i = 0; i < m_WorkshopItem.Length; i++)
        {
            if (m_WorkshopItem[i].Category == type && m_WorkshopItem[i].IsReady())
            {
                count++;
            }
        }

        WorkshopItem[] items = new WorkshopItem[count];
        count = 0;
        for (int j = 0; j < m_WorkshopItem.Length; j++)
        {
            if (m_WorkshopItem[j].Category == type && m_WorkshopItem[j].IsReady() && count < items.Length)
            {
                items[count++] = m_WorkshopItem[j];
            }
        }

        return items;
    }

    /// <summary>
    /// The id is a decimal string of the published file id. An unparsable id logs a warning and
    /// returns null, as does an id that is not in the list.
    /// </summary>
    public static WorkshopItem FindWorkshopItem(string id)
    {
        if (m_WorkshopItem == null)
        {
            return null;
        }

        ulong value;
        if (!ulong.TryParse(id, out value))
        {
            Debug.LogWarning("CSteam.FindItem Can't parse ID to ulong : " + id);
            return null;
        }

        PublishedFileId_t itemId = new PublishedFileId_t(value);
        for (int i = 0; i < m_WorkshopItem.Length; i++)
        {
            if (m_WorkshopItem[i].ItemId == itemId)
            {
                return m_WorkshopItem[i];
            }
        }

        return null;
    }

    /// <summary>
    /// Gives the same count as GetPendingDownloadTotals, with the byte totals thrown away.
    /// </summary>
    public static int CountPendingDownloads(string type = null)
    {
        ulong bytesTotal;
        ulong bytesDownloaded;
        string firstDownloading;
        return GetPendingDownloadTotals(type, out bytesTotal, out bytesDownloaded, out firstDownloading);
    }

    /// <summary>
    /// Counts items whose IsReady is false, in the given Category, or in any Category when type is
    /// null. Bytes are summed only for items Steam reports download info for, and firstDownloading
    /// is the Title of the first such item. Example: two pending items, one reporting 100 of 400
    /// bytes and one reporting nothing, give 2, bytesTotal 400 and bytesDownloaded 100.
    /// </summary>
    public static int GetPendingDownloadTotals(string type, out ulong bytesTotal, out ulong bytesDownloaded, out string firstDownloading)
    {
        ulong num = (ulong)(bytesDownloaded = (bytesTotal = 0L));
        firstDownloading = null;
        if (m_WorkshopItem == null)
        {
            return 0;
        }

        int pending = 0;
        for (int i = 0; i < m_WorkshopItem.Length; i++)
        {
            if (type == null || m_WorkshopItem[i].Category == type)
            {
                if (!m_WorkshopItem[i].IsReady())
                {
                    pending++;
                    ulong downloaded;
                    ulong total;
                    if (SteamUGC.GetItemDownloadInfo(m_WorkshopItem[i].ItemId, out downloaded, out total))
                    {
                        if (firstDownloading == null)
                        {
                            firstDownloading = m_WorkshopItem[i].Title;
                        }

                        bytesTotal += total;
                        bytesDownloaded += downloaded;
                    }
                }
            }
        }

        return pending;
    }
}
