/*
 * Holds the shared fixed-point constants and the two lookup tables, and converts between
 * FixedPoint, plain integers and Unity float vectors. LoadTables must run before Sin, Cos or the
 * MathHelper lookups that read SinTable and AcosTable, because until then every entry is the
 * default zero. Sin and Cos index the table directly by an integer angle. The CentiFixed,
 * MilliFixed and MicroFixed helpers pass through to the FixedPoint factories, which either
 * multiply by OneHundredth or divide a shifted raw value.
 */
using System.Runtime.CompilerServices;
using UnityEngine;

public class FixedMath
{
    public static readonly FixedPoint Zero = new FixedPoint(0);
    public static readonly FixedPoint One = new FixedPoint(1);
    /// <summary>
    /// Raw value for 0.01, rounded to nearest as (2^32 + 50) / 100. It must stay declared above
    /// Quarter and Half, because static initializers run in textual order and CentiFixed multiplies
    /// by this field.
    /// </summary>
    public static readonly FixedPoint OneHundredth = new FixedPoint((FixedPoint.IntegerUnit + 50) / 100);

    public static readonly FixedPoint Quarter = CentiFixed(25);
    public static readonly FixedPoint Half = CentiFixed(50);
    /// <summary>
    /// MicroFixed takes millionths, so 3141593 gives about 3.141593.
    /// </summary>
    public static readonly FixedPoint Pi = MicroFixed(3141593);
    public static readonly FixedPoint E = MicroFixed(2718282);
    public static readonly FixedPoint Tiny = MicroFixed(1);
    
    /// <summary>
    /// 0x1000 entries form one wrapped period for Sin and Cos. The extra 0x400 are filled by
    /// LoadTables, but the 0xfff masks in Sin, Cos and InterpolateSin never reach them.
    /// </summary>
    public static FixedPoint[] SinTable = new FixedPoint[0x1000 + 0x400];
    public static FixedPoint[] AcosTable = new FixedPoint[FixedPoint.AcosTableSize];

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static FixedPoint FromInt(int value)
    {
        return new FixedPoint(value);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static FixedPoint Sin(int angle)
    {
        // Masking with 0xfff wraps any int angle into 0..4095, negatives included; for example -1
        // reads entry 4095.
        return SinTable[angle & 0xfff];
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static FixedPoint Cos(int angle)
    {
        // Reads 0x400 entries ahead, a quarter of the 0x1000 period, before wrapping.
        return SinTable[(angle + 0x400) & 0xfff];
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static FixedPoint CentiFixed(int value)
    {
        return FixedPoint.FromCenti(value);
    }

    // 100で割ったのと同じ意味
    public static FixedPoint ScaleCenti(FixedPoint value)
    {
        // OneHundredth is rounded, so the result can differ from an exact division by 100 in the
        // lowest raw bits.
        return value * OneHundredth;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static FixedPoint MilliFixed(int value)
    {
        return FixedPoint.FromMilli(value);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static FixedPoint MicroFixed(int value)
    {
        return FixedPoint.FromMicro(value);
    }

    // 定数テーブルの初期化
    public static void LoadTables(string tableName = "Data/Sin.Tab")
    {
        // Fills SinTable first, then AcosTable from a file whose name ModFile.ReplaceFileName
        // derives from the first one. On a missing file it logs, clears the screen and returns. A
        // missing sine file therefore leaves AcosTable unloaded, and unread entries stay zero.
        ModFile buffTable = ModFile.OpenFile(tableName, System.IO.FileAccess.Read, true);
        {
            if (buffTable == null)
            {
                Debug.LogErrorFormat("Error: Cannot find '{0}'", tableName);
                CGameSys.m_pCurrent.ClearScreen(ClearMode.ihv);
                return;
            }
            for (int d = 0; d < SinTable.Length; d++)
            {
                // Each 64-bit value is taken as a raw Q32.32 pattern, not as an integer to be
                // shifted.
                SinTable[d] = new FixedPoint(buffTable.ReadLong());
            }
            buffTable.Close();
        }

        tableName = ModFile.ReplaceFileName(tableName, "Acos.Tab");
        buffTable = ModFile.OpenFile(tableName, System.IO.FileAccess.Read, true);
        {
            if (buffTable == null)
            {
                Debug.LogErrorFormat("Error: Cannot find '{0}'", tableName);
                CGameSys.m_pCurrent.ClearScreen(ClearMode.ihv);
                return;
            }
            for (int d = 0; d < AcosTable.Length; d++)
            {
                AcosTable[d] = new FixedPoint(buffTable.ReadLong());
            }
            buffTable.Close();
        }
    }
    
    /// <summary>
    /// Shifts an integer into raw fixed-point form, so 3 becomes 3 &lt;&lt; 32. The integer part
    /// has 32 bits, so only int-range values round-trip.
    /// </summary>
    public static long ToRaw(long value)
    {
        return value << FixedPoint.FractionBits;
    }

    public static FloatTriple ToFloatTriple(ref VectorValue vector)
    {
        return new FloatTriple(vector.x.ToFloat(), vector.y.ToFloat(), vector.z.ToFloat());
    }

    public static Vector3 ToVector3(ref VectorValue vector)
    {
        return new Vector3(vector.x.ToFloat(), vector.y.ToFloat(), vector.z.ToFloat());
    }

    public static VectorValue ToFixedVector(ref FloatTriple vector)
    {
        // FromFloat truncates each component toward zero at raw precision.
        return new VectorValue(FixedPoint.FromFloat(vector.x), FixedPoint.FromFloat(vector.y), FixedPoint.FromFloat(vector.z));
    }

    public static VectorValue FromVector3(ref Vector3 vector)
    {
        return new VectorValue(FixedPoint.FromFloat(vector.x), FixedPoint.FromFloat(vector.y), FixedPoint.FromFloat(vector.z));
    }

    public static float ToFloat(FixedPoint value)
    {
        return value.ToFloat();
    }
}
