using Steamworks;

public class WorkshopItem
{
	public string Title;

	public string Author;

	public string Category;

	public string Preview;

	public PublishedFileId_t ItemId;

	public WorkshopItemKind Kind;

	/// <summary>
	/// A subscribed item: installed with a description (a mod), installed without one, or not installed.
	/// </summary>
	public enum WorkshopItemKind
	{
		Ready,
		NoDescription,
		NotInstalled,
	}

	public WorkshopItem()
	{
	}

	/// <summary>
	/// An item is not ready while it is downloading, or when it is installed but needs an update.
	/// Every other state, including not installed, counts as ready.
	/// </summary>
	public bool IsReady()
	{
		uint state = SteamUGC.GetItemState(this.ItemId);
		if ((state & (uint)EItemState.k_EItemStateDownloading) != 0u)
		{
			return false;
		}
		if ((state & (uint)EItemState.k_EItemStateInstalled) != 0u && (state & (uint)EItemState.k_EItemStateNeedsUpdate) != 0u)
		{
			return false;
		}
		return true;
	}

	public bool IsInstalled()
	{
		uint state = SteamUGC.GetItemState(this.ItemId);
		return (state & (uint)EItemState.k_EItemStateInstalled) != 0u;
	}
}
