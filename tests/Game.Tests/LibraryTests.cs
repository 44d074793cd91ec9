/*
 * Exercises the standalone helpers away from a running game: text and binary buffers, stream
 * copying, rectangles, frame-rate counters, reference counting, fixed-point math with its lookup
 * tables, a random generator, a timer, reflection-based copy code, texture scaling and file
 * helpers. Each test makes its own objects and temporary files and removes the files at its end.
 * CaptureLog reads what a call logs, so the asserts and difference reports are checked as text.
 */
using System.Linq;
using System.IO;
using UnityEngine;
using Xunit;

public class LibraryTests : EngineTest
{
	[Fact]
	public void TextBuilderAppendsAndRepeatsInPlace()
	{
		TextBuilder text = new TextBuilder();
		// Each + returns the same builder, so a chain appends to one object.
		TextBuilder same = text + "ab" + 1 + 'c';
		Assert.Same(text, same);
		// * repeats the text in place, so text itself becomes "ab1cab1c"; the next line appends
		// that, and * 0 leaves it as it is.
		Assert.Equal("ab1cab1c", (text * 2).ToString());
		Assert.Equal("ab1cab1c!", (new TextBuilder() + text + '!').ToString());
		Assert.Equal("ab1cab1c", (text * 0).ToString());
	}

	[Fact]
	public void BinaryBufferPacksLittleEndianRuns()
	{
		BinaryBuffer buffer = new BinaryBuffer(32);
		// With the base at 10, the writes land from Data[10]: -2 as a little-endian short is FE
		// FF, 0x1234 is 34 12, and the byte 7 at offset 4 lands at Data[14].
		BinaryBuffer.ResetBase(10);
		buffer.WriteShort(-2);
		buffer.WriteShort(0x1234);
		buffer.WriteByte(7, 4);
		Assert.Equal(new byte[] { 0xFE, 0xFF, 0x34, 0x12, 7 }, buffer.Data[10..15]);
		Assert.Equal(0x1234, buffer.ReadShortAt(0, 1));
		BinaryBuffer.RestoreBase(0);
		// After RestoreBase(0), the next read gives the first value written, -2.
		Assert.Equal(-2, buffer.ReadShort());
		BinaryBuffer.ResetBase(0);
		// Written with a scale of 100 and read with 0.01: 1.5, -2 and 3.99 become 150, -200 and
		// 399 and come back exactly.
		buffer.WriteVector3(new Vector3(1.5f, -2f, 3.99f), 100f, 20);
		buffer.WriteBool(true, 26);
		BinaryBuffer.ResetBase(0);
		Assert.Equal(new Vector3(1.5f, -2f, 3.99f), buffer.ReadVector3(0.01f, 20));
		Assert.True(buffer.ReadBoolAt(26, 0));
		// A 90° turn about y gives y = w = sin 45° ≈ 0.7071, with x and z zero, so w is compared
		// with y.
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
		// The first copy takes bytes 0 to 9; the second copy, given -1, is expected to write
		// nothing.
		StreamExtensions.CopyTo(source, some, 10);
		StreamExtensions.CopyTo(source, rest, -1);
		Assert.Equal(new byte[] { 0, 1, 2, 3, 4, 5, 6, 7, 8, 9 }, some.ToArray());
		Assert.Equal(new byte[] { }, rest.ToArray());
	}

	[Fact]
	public void FloatRectHasExclusiveMaxEdges()
	{
		// a spans 0 to 10 on both axes, and b spans 5 to 20 on x and -5 to 5 on y: & gives
		// 5,0,10,5 and | gives 0,-5,20,10. The max edge 10 is outside.
		FloatRect a = new FloatRect(0f, 0f, 10f, 10f), b = new FloatRect(5f, -5f, 20f, 5f);
		Assert.True(a.Contains(0f, 9.9f));
		Assert.False(a.Contains(10f, 5f));
		FloatRect both = a & b;
		Assert.True(both == new FloatRect(5f, 0f, 10f, 5f));
		Assert.True((a | b) == new FloatRect(0f, -5f, 20f, 10f));
		Assert.Equal(0f, a.MinX);
		// IntersectWith narrows a itself and returns it; the indexer reads 5,0,10,5, and index 4
		// throws. A rectangle tests false when the intersection is empty.
		Assert.Same(a, a.IntersectWith(b));
		Assert.Equal(new[] { 5f, 0f, 10f, 5f }, new[] { a[0], a[1], a[2], a[3] });
		Assert.False(new FloatRect(0f, 0f, 1f, 1f).IntersectWith(new FloatRect(2f, 2f, 3f, 3f)));
		Assert.Throws<System.InvalidOperationException>(() => a[4]);
		// Rectangles that only touch don't overlap; equal rectangles are the same key.
		Assert.False(new FloatRect(0f, 0f, 1f, 1f) & new FloatRect(1f, 0f, 2f, 1f));
		Assert.False(new FixedRect(0, 0, 1, 1) & new FixedRect(1, 0, 2, 1));
		Assert.Contains(new FloatRect(1f, 2f, 3f, 4f), new System.Collections.Generic.HashSet<FloatRect> { new FloatRect(1f, 2f, 3f, 4f) });
		Assert.Contains(new FixedRect(1, 2, 3, 4), new System.Collections.Generic.HashSet<FixedRect> { new FixedRect(1, 2, 3, 4) });
	}

	[Fact]
	public void FpsCounterAveragesOverItsInterval()
	{
		// At 1/60 s a frame, 89 updates add up to 1.483 s, short of 1.5; the 90th, 1 ms longer,
		// passes it, and 90 frames over 1.5 s give 60 fps.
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
		// One delta of 0.25 gives a rate of 4. After five more, the last four (all 0.5) fill the
		// four slots, so the rate is 1 / 0.5 = 2.
		buffer.Initialize(4);
		buffer.Update(0.25f);
		Assert.Equal(4f, buffer.GetAverageRate());
		foreach (float delta in new[] { 1f, 0.5f, 0.5f, 0.5f, 0.5f })
			buffer.Update(delta);
		Assert.Equal(2f, buffer.GetAverageRate());
	}

	/// <summary>
	/// Counts the calls to OnLastRelease, so a test can see when the count reached zero.
	/// </summary>
	class Counted : RefCounted
	{
		public int Dropped;
		public override void OnLastRelease() { Dropped++; }
	}

	[Fact]
	public void RefCountedDropsOnTheLastReleaseAndAssertsBelowZero()
	{
		Counted counted = new Counted();
		// AddRef returns the object, so calls chain. Two references take two releases to drop it,
		// and a third release logs a failed assert.
		counted.AddRef().AddRef();
		counted.Release();
		Assert.Equal(0, counted.Dropped);
		counted.Release();
		Assert.Equal(1, counted.Dropped);
		string log = CaptureLog(() => counted.Release());
		Assert.StartsWith("Failed Assert: ", log);
	}

	[Fact]
	public void DebugAssertNamesTheCaller()
	{
		string log = CaptureLog(() => DebugAssert.Assert(false, "lost"));
		Assert.StartsWith("Failed Assert: lost\n", log);
		// The failure log names the calling method.
		Assert.Contains("DebugAssertNamesTheCaller", log);
		Assert.Equal("", CaptureLog(() => DebugAssert.Assert(true, "kept")));
	}

	[Fact]
	public void MemoryUsageIsMeasuredInMegabytes()
	{
		// Keeps 8 MB alive until after the measurement, so at least 8 megabytes are in use.
		byte[] held = new byte[8 * 1024 * 1024];
		Assert.InRange(MemoryUsage.GetMemoryMegabytes(), 8f, 100000f);
		System.GC.KeepAlive(held);
	}

	[Fact]
	public void FixedPointParsesComputesAndConvertsWhateverTheCulture()
	{
		System.Globalization.CultureInfo saved = System.Globalization.CultureInfo.CurrentCulture;
		// French formatting uses a decimal comma; the parses and formats below must still use a
		// dot.
		System.Globalization.CultureInfo.CurrentCulture = new System.Globalization.CultureInfo("fr-FR");
		try
		{
			FixedPoint a = new FixedPoint("-1.25"), b = new FixedPoint("0.5");
			// -1.25 × 0.5 = -0.625, -1.25 / 0.5 = -2.5, -1.25 + 0.5 = -0.75; -1.25 rounds to -1.
			Assert.Equal(new[] { -0.625, -2.5, -0.75 }, new[] { (a * b).ToDouble(), (a / b).ToDouble(), (a + b).ToDouble() });
			Assert.Equal(-1, a.RoundToInt());
			Assert.Equal(1.414214, MathHelper.SqrtFixed(2).ToDouble(), 5);
			Assert.Equal(0.25, MathHelper.ParseDouble("0.25"));
			Assert.Equal("0.25", MathHelper.FormatInvariant(0.25));
			FixedRect rect = new FixedRect(0, 0, 10, 10);
			Assert.True(rect.Contains(0, new FixedPoint("9.9")) && !rect.Contains(10, 5));
		}
		finally
		{
			System.Globalization.CultureInfo.CurrentCulture = saved;
		}
	}

	[Fact]
	public void FixedMathReadsItsSineAndArcCosineTables()
	{
		FixedMath.LoadTables();
		// A full turn is 4096 steps here: 1024 is a quarter turn (sin 1) and 2048 a half turn (cos
		// -1).
		Assert.Equal(1.0, FixedMath.Sin(1024).ToDouble(), 6);
		Assert.Equal(-1.0, FixedMath.Cos(2048).ToDouble(), 6);
		Assert.Equal(System.Math.Sin(System.Math.PI * 2 * 100.5 / 4096), MathHelper.InterpolateSin(new FixedPoint("100.5")).ToDouble(), 5);
		Assert.Equal(System.Math.PI / 2, MathHelper.LookupAcosInterpolated(0).ToDouble(), 5);
		Assert.Equal(System.Math.Acos(0.5), MathHelper.LookupAcosNearest(new FixedPoint("0.5")).ToDouble(), 5);
	}

	[Fact]
	public void XorShiftRandomReplaysFromItsSavedStateAndItsFile()
	{
		XorShiftRandom random = new XorShiftRandom();
		random.Configure(1, 2, 3);
		// The saved state lets the same three values be drawn again; the six draws bring Counter
		// to 6.
		random.SaveState();
		uint[] first = { random.NextUInt(), random.NextUInt(), random.NextUInt() };
		random.RestoreState();
		Assert.Equal(first, new[] { random.NextUInt(), random.NextUInt(), random.NextUInt() });
		Assert.NotEqual(first[0], first[1]);
		Assert.Equal(6, random.Counter);
		string path = Path.Combine(Path.GetTempPath(), System.Guid.NewGuid().ToString("N") + ".rnd");
		ModFile file = ModFile.CreateBinaryFile(path);
		random.WriteTo(file);
		file.Close();
		XorShiftRandom loaded = new XorShiftRandom();
		file = ModFile.OpenFile(path, FileAccess.Read, false);
		loaded.Load(file, 1);
		file.Close();
		File.Delete(path);
		// The loaded generator continues the same sequence; its counter, 7 after one more draw,
		// carried over from the file.
		Assert.Equal(random.NextUInt(), loaded.NextUInt());
		Assert.Equal(7, loaded.Counter);
		// 100 draws of NextInt(10) are expected to hit at least 9 of the 10 values.
		Assert.InRange(Enumerable.Range(0, 100).Select(i => random.NextInt(10)).Distinct().Count(), 9, 10);
	}

	[Fact]
	public void ElapsedTimerAddsUpUnlessReset()
	{
		ElapsedTimer timer = new ElapsedTimer();
		timer.Start();
		System.Threading.Thread.Sleep(20);
		timer.Stop();
		double first = timer.ElapsedMilliseconds();
		Assert.InRange(first, 15, 1000);
		// Start(false) goes on from the time so far; a plain Start() resets it to zero.
		timer.Start(false);
		System.Threading.Thread.Sleep(20);
		Assert.True(timer.IsTimerRunning() && timer.ElapsedMilliseconds() > first + 15);
		timer.Start();
		Assert.True(timer.ElapsedMilliseconds() < first);
	}

	public struct SPoint
	{
		public int Value;
		public override string ToString() { return "Point" + Value; }
	}

	/// <summary>
	/// Holds one field of each kind the copier treats apart: a value, an array of structs, an array
	/// of floats, a nested object, a jagged array and an array of objects.
	/// </summary>
	public class CSnapshot
	{
		public int Count;
		public SPoint[] Points = new SPoint[1];
		public float[] Weights = new float[1];
		public CSnapshot Inner;
		public int[][][] Cube;
		public CSnapshot[] Children = new CSnapshot[0];
	}

	[Fact]
	public void ReflectionCopierWritesCopyCodeAndReportsWhatChangedSinceASnapshot()
	{
		string code = ReflectionCopier.GenerateCopyCode(typeof(CSnapshot));
		Assert.Contains("static internal void Copy(this LibraryTests.CSnapshot Dst, LibraryTests.CSnapshot Src)", code);
		Assert.Contains("Dst.Inner.Copy(Src.Inner);", code);
		// The copy fills the destination's own array and object.
		Assert.DoesNotContain("Dst.Inner = Src.Inner;", code);
		Assert.DoesNotContain("Dst.Weights = Src.Weights;", code);
		Assert.Contains("Dst.Count = Src.Count;", code);
		// The jagged array is assigned by reference, while the nested object is copied into the
		// destination's own.
		Assert.Contains("Dst.Cube = Src.Cube;", code);
		// Copied one by one, the elements are not first shared by Array.Copy.
		Assert.DoesNotContain("Array.Copy(Src.Children", code);
		CSnapshot snapshot = new CSnapshot { Inner = new CSnapshot() };
		// The first call records every value; a later call with that list compares against it and
		// logs only the differences, so an unchanged object logs nothing.
		System.Collections.Generic.List<object> values = ReflectionCopier.CollectFields(snapshot);
		Assert.Equal("", CaptureLog(() => ReflectionCopier.CollectFields(snapshot, values)));
		snapshot.Inner.Count = 2;
		snapshot.Points[0].Value = 3;
		snapshot.Weights[0] = 0.5f;
		string log = CaptureLog(() => ReflectionCopier.CollectFields(snapshot, values));
		Assert.Contains(".CSnapshot.CSnapshot->Count : '2' isn't '0'", log);
		// The elements of an array of structs are compared, not walked.
		Assert.Contains(".CSnapshot->Points[0] : 'Point3' isn't 'Point0'", log);
		Assert.Contains(".CSnapshot->Weights[0] : '0.5' isn't '0'", log);
	}

	[Fact]
	public void TextHelpersKeepALastCommentAndDropBlankTokens()
	{
		// With these flags the last line's comment stays; the blank token between the commas is
		// dropped.
		Assert.EndsWith("// last", "a = 1\n// last".StripComments(true, true, false));
		Assert.Equal(new[] { "a", "b" }, "a, ,b".SplitTrimmedBy(','));
	}

	[Fact]
	public void LookupBenchmarkTimesItsFourSearches()
	{
		string log = CaptureLog(LookupBenchmark.RunBenchmark);
		// Each of the four searches logs one line with the count 100000.
		Assert.Equal(4, log.Split('\n').Count(line => line.Contains("100000")));
	}

	[Fact]
	public void TextureScalerResizesBicubicallyAndMakesEveryMipLevel()
	{
		// One colour fills the texture, so bicubic scaling keeps each channel: half gives 3×3 with
		// g 0.25 and alpha 1.
		Texture2D texture = new Texture2D(6, 6, TextureFormat.RGBA32, true);
		texture.SetPixels(Enumerable.Repeat(new Color(0.5f, 0.25f, 1f, 1f), 36).ToArray());
		Texture2D half = texture.Scale(0.5f);
		Assert.Equal((3, 3), (half.width, half.height));
		Assert.Equal(0.25f, half.GetPixel(1, 1).g, 3);
		Assert.Equal(1f, half.GetPixel(1, 1).a, 3);
		// 6, 3 then 1 pixel wide: the odd level halves to one pixel.
		texture.GenerateMipMaps(false);
		Assert.Equal(0.5f, texture.GetPixels(2)[0].r, 3);
		// 8×1 at a quarter would be 2×0, and the scaler logs that size.
		Assert.Contains("(got 2x0)", CaptureLog(() => new Texture2D(8, 1).Scale(0.25f)));
	}

	[Fact]
	public void ModFileWritesAndReadsBinaryFilesAndCompressesThem()
	{
		string path = Path.Combine(Path.GetTempPath(), System.Guid.NewGuid().ToString("N") + ".bin");
		ModFile file = ModFile.CreateBinaryFile(path);
		file.WriteInt(-7);
		file.WriteString("text");
		file.WriteQuaternion(new Quaternion(1f, 2f, 3f, 4f));
		// 5000 longs at 8 bytes are 40000 bytes; with the int, the string and the quaternion the
		// file is about 39 KB.
		for (int i = 0; i < 5000; i++)
			file.WriteLong(i % 7);
		file.Close();
		file = ModFile.OpenFile(path, FileAccess.Read, false);
		Assert.Equal((-7, "text", new Quaternion(1f, 2f, 3f, 4f)), (file.ReadInt(), file.ReadString(), file.ReadQuaternion()));
		file.Close();
		string log = CaptureLog(() => ModFile.CompressFile(path, false));
		using (MemoryStream unzipped = new MemoryStream())
		{
			using (System.IO.Compression.GZipStream gzip = new System.IO.Compression.GZipStream(File.OpenRead(path + ".gz"), System.IO.Compression.CompressionMode.Decompress))
				gzip.CopyTo(unzipped);
			Assert.Equal(File.ReadAllBytes(path), unzipped.ToArray());
		}
		// The compressed size is rounded to the nearest KB by adding 512 before dividing by 1024.
		Assert.Contains("from 39KB to " + (new FileInfo(path + ".gz").Length + 512) / 1024 + "KB", log);
		File.Delete(path);
		File.Delete(path + ".gz");
		// Path helpers: extension of a file, none when only a folder has a dot, an added
		// extension, a replaced file name with a backslash turned into a slash, the folder part of
		// a path ending in a slash, and an added trailing slash.
		Assert.Equal(new[] { ".png", "", "a.b/c.bak", "a/b.txt", "b/", "a/" }, new[] { ModFile.GetExtension("a/b.png"), ModFile.GetExtension("a.b/c"), ModFile.EnsureExtension("a.b/c", ".bak"), ModFile.ReplaceFileName("a\\c.png", "b.txt"), ModFile.GetFileName("a/b/"), ModFile.EnsureTrailingSlash("a") });
	}
}
