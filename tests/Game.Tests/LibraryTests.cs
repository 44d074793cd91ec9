using System.IO;
using UnityEngine;
using Xunit;

public class LibraryTests : EngineTest
{
	[Fact]
	public void TextBuilderAppendsAndRepeatsInPlace()
	{
		TextBuilder text = new TextBuilder();
		TextBuilder same = text + "ab" + 1 + 'c';
		Assert.Same(text, same);
		Assert.Equal("ab1cab1c", (text * 2).ToString());
		Assert.Equal("ab1cab1c!", (new TextBuilder() + text + '!').ToString());
		Assert.Equal("ab1cab1c", (text * 0).ToString());
	}

	[Fact]
	public void BinaryBufferPacksLittleEndianRuns()
	{
		BinaryBuffer buffer = new BinaryBuffer(32);
		BinaryBuffer.ResetBase(10);
		buffer.WriteShort(-2);
		buffer.WriteShort(0x1234);
		buffer.WriteByte(7, 4);
		Assert.Equal(new byte[] { 0xFE, 0xFF, 0x34, 0x12, 7 }, buffer.Data[10..15]);
		Assert.Equal(0x1234, buffer.ReadShortAt(0, 1));
		BinaryBuffer.RestoreBase(0);
		Assert.Equal(-2, buffer.ReadShort());
		BinaryBuffer.ResetBase(0);
		buffer.WriteVector3(new Vector3(1.5f, -2f, 3.99f), 100f, 20);
		buffer.WriteBool(true, 26);
		BinaryBuffer.ResetBase(0);
		Assert.Equal(new Vector3(1.5f, -2f, 3.99f), buffer.ReadVector3(0.01f, 20));
		Assert.True(buffer.ReadBoolAt(26, 0));
		buffer.WriteQuaternion(Quaternion.Euler(0f, 90f, 0f), 0);
		BinaryBuffer.ResetBase(0);
		Quaternion read = buffer.ReadQuaternion(0);
		Assert.Equal(0.7071f, read.y, 3);
		Assert.Equal((0f, 0f, read.y), (read.x, read.z, read.w));
	}

	[Fact]
	public void CopyToStopsAfterCount()
	{
		MemoryStream source = new MemoryStream(new byte[16] { 0, 1, 2, 3, 4, 5, 6, 7, 8, 9, 10, 11, 12, 13, 14, 15 });
		MemoryStream some = new MemoryStream(), rest = new MemoryStream();
		StreamExtensions.CopyTo(source, some, 10);
		StreamExtensions.CopyTo(source, rest, -1);
		Assert.Equal(new byte[] { 0, 1, 2, 3, 4, 5, 6, 7, 8, 9 }, some.ToArray());
		Assert.Equal(new byte[] { }, rest.ToArray());
	}

	[Fact]
	public void FloatRectHasExclusiveMaxEdges()
	{
		FloatRect a = new FloatRect(0f, 0f, 10f, 10f), b = new FloatRect(5f, -5f, 20f, 5f);
		Assert.True(a.Contains(0f, 9.9f));
		Assert.False(a.Contains(10f, 5f));
		FloatRect both = a & b;
		Assert.True(both == new FloatRect(5f, 0f, 10f, 5f));
		Assert.True((a | b) == new FloatRect(0f, -5f, 20f, 10f));
		Assert.Equal(0f, a.MinX);
		Assert.Same(a, a.IntersectWith(b));
		Assert.Equal(new[] { 5f, 0f, 10f, 5f }, new[] { a[0], a[1], a[2], a[3] });
		Assert.False(new FloatRect(0f, 0f, 1f, 1f).IntersectWith(new FloatRect(2f, 2f, 3f, 3f)));
		Assert.Throws<System.InvalidOperationException>(() => a[4]);
	}

	[Fact]
	public void FpsCounterAveragesOverItsInterval()
	{
		FpsCounter counter = new FpsCounter(1.5f);
		for (int i = 0; i < 89; i++)
			Assert.False(counter.Update(1f / 60f));
		Assert.True(counter.Update(1f / 60f + 0.001f));
		Assert.Equal(60f, counter.GetFps(), 0);
		Assert.True(counter.WasUpdated());
	}

	[Fact]
	public void RingBufferGivesTheAverageRate()
	{
		FloatRingBuffer buffer = new FloatRingBuffer();
		buffer.Initialize(4);
		foreach (float delta in new[] { 1f, 0.5f, 0.5f, 0.5f, 0.5f })
			buffer.Update(delta);
		Assert.Equal(2f, buffer.GetAverageRate());
	}

	class Counted : RefCounted
	{
		public int Dropped;
		public override void OnLastRelease() { Dropped++; }
	}

	[Fact]
	public void RefCountedDropsOnTheLastReleaseAndAssertsBelowZero()
	{
		Counted counted = new Counted();
		counted.AddRef().AddRef();
		counted.Release();
		Assert.Equal(0, counted.Dropped);
		counted.Release();
		Assert.Equal(1, counted.Dropped);
		string log = CaptureLog(() => counted.Release());
		Assert.StartsWith("Warning: Failed Assert: ", log);
	}

	[Fact]
	public void DebugAssertNamesTheCaller()
	{
		string log = CaptureLog(() => DebugAssert.Assert(false, "lost"));
		Assert.StartsWith("Warning: Failed Assert: lost\n", log);
		Assert.Contains("DebugAssertNamesTheCaller", log);
		Assert.Equal("", CaptureLog(() => DebugAssert.Assert(true, "kept")));
	}

	[Fact]
	public void MemoryUsageIsMeasuredInMegabytes()
	{
		byte[] held = new byte[8 * 1024 * 1024];
		Assert.InRange(MemoryUsage.GetMemoryMegabytes(), 8f, 100000f);
		System.GC.KeepAlive(held);
	}
}
