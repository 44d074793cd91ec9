using UnityEngine;

public class TextureCache
{
	public TextureCache(int size = 6)
	{
		this.slots = ObjectPool.CreateArray<TextureCache.CacheSlot>(size, true);
	}

	public void Release()
	{
		if (this.slots != null)
		{
			for (int i = 0; i < this.slots.Length; i++)
			{
				TextureCache.CacheSlot slot = this.slots[i];
				GameUtils.Free(ref slot.Texture, slot.useMipmaps);
			}
			this.slots = null;
		}
	}

	public Texture2D Load(string path, bool flag)
	{
		// Linear scan serves as both lookup and least-recently-used search; the first slot with
		// the smallest lastUse is evicted, so never-used slots (lastUse 0) are filled first.
		int oldestIndex = 0;
		for (int i = 0; i < this.slots.Length; i++)
		{
			TextureCache.CacheSlot slot = this.slots[i];
			if (slot.Path == path)
			{
				slot.lastUse = ++this.usageCounter;
				return slot.Texture;
			}
			if (slot.lastUse < this.slots[oldestIndex].lastUse)
			{
				oldestIndex = i;
			}
		}
		TextureCache.CacheSlot oldest = this.slots[oldestIndex];
		// The evicted texture is freed before its slot is refilled, so one returned earlier by
		// Load must not be kept once another path has claimed its slot.
		// The shared white fallback is never freed.
		if (oldest.Texture != Texture2D.whiteTexture)
			GameUtils.Free(ref oldest.Texture, oldest.useMipmaps);
		oldest.Texture = ModFile.LoadTexture(path, flag, false, true, false);
		// The flag for the next Free is read from ModFile right after the load, before any other
		// load can change it.
		oldest.useMipmaps = ModFile.LastTextureFound;
		oldest.Path = path;
		oldest.lastUse = ++this.usageCounter;
		return oldest.Texture;
	}

	public TextureCache.CacheSlot[] slots;

	public int usageCounter;

	public class CacheSlot
	{
		public Texture2D Texture;

		public string Path;

		public int lastUse;

		public bool useMipmaps;
	}
}
