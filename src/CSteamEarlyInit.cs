/*
 * Awake turns on Steam mode with the inspector-set app ID when KeyStore.txt holds a line reading
 * store.steampowered.com with a newline both before and after it.
 */
using UnityEngine;

public class CSteamEarlyInit : MonoBehaviour
{
    public uint m_SteamAppIdNum;

    private void Awake()
    {
        DebugAssert.Assert(m_SteamAppIdNum != 0, "Missing Steam App ID");
        string fileName = "KeyStore.txt";
        string content = ModFile.ReadTextFile(fileName, true);
        if (content.Replace("\r\n", "\n").Contains("\nstore.steampowered.com\n"))
        {
            CGameSys.SetSteamMode(true, m_SteamAppIdNum);
        }
    }
}
