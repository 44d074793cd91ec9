/// <summary>
/// Keeps a fixed number of menu images keyed by string. A key match returns the cached image;
/// otherwise the least recently used slot is released and reloaded.
/// </summary>
public class ResourceCache
{
	public ResourceCache(int size = 6)
	{
		this.slots = ObjectPool.CreateArray<ResourceCache.CacheEntry>(size);
	}

	public void Release()
	{
		if (this.slots != null)
		{
			for (int i = 0; i < this.slots.Length; i++)
			{
				if (this.slots[i].Resource != null)
				{
					this.slots[i].Resource.Release();
				}
			}
			this.slots = null;
		}
	}

	public MenuImage Load(string key, bool flag)
	{
		int oldestIndex = 0;
		for (int i = 0; i < this.slots.Length; i++)
		{
			ResourceCache.CacheEntry entry = this.slots[i];
			if (entry.Key == key)
			{
				entry.lastUse = ++this.usageCounter;
				return entry.Resource;
			}
			// Ties keep the earlier slot, since only a strictly smaller lastUse moves oldestIndex.
			if (entry.lastUse < this.slots[oldestIndex].lastUse)
			{
				oldestIndex = i;
			}
		}
		ResourceCache.CacheEntry oldest = this.slots[oldestIndex];
		if (oldest.Resource != null)
		{
			oldest.Resource.Release();
		}
		oldest.Resource = MenuImage.GetImage(key, flag, false);
		oldest.Key = key;
		oldest.lastUse = ++this.usageCounter;
		return oldest.Resource;
	}

	public ResourceCache.CacheEntry[] slots;

	public int usageCounter;

	public class CacheEntry
	{
		public MenuImage Resource;

		public string Key;

		public int lastUse;
	}
}
