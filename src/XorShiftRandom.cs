/// <summary>
/// Combined three-component Tausworthe-style generator: each state word is updated with shifts,
/// masks and XOR, and the three are XORed into each output. The shift and mask settings are static
/// and shared by every instance while the states are per instance, so Configure must run once
/// before drawing; until then masks and right shifts are 0 and a different sequence comes out.
/// SaveState and RestoreState snapshot the states for replay, and the serialization methods move
/// states, saved states and Counter in one fixed order.
/// </summary>
public class XorShiftRandom
{
    public static int LeftShiftA = 13;
    public static int LeftShiftB = 2;
    public static int LeftShiftC = 3;
    public static int MaskedShiftA = 12;
    public static int MaskedShiftB = 4;
    public static int MaskedShiftC = 17;
    public static uint MaskA;
    public static uint MaskB;
    public static uint MaskC;
    public static int ShiftRightA;
    public static int ShiftRightB;
    public static int ShiftRightC;

    public uint StateA = 390451501U;
    public uint StateB = 613566701U;
    public uint StateC = 858993401U;
    public uint SavedStateA;
    public uint SavedStateB;
    public uint SavedStateC;
    /// <summary>
    /// Counts draws; RestoreState leaves it alone, so it keeps counting across a replay.
    /// </summary>
    public int Counter = 0;

    public XorShiftRandom()
    {

    }

    public int WriteTo(ModFile file)
    {
        file.WriteUInt(StateA);
        file.WriteUInt(StateB);
        file.WriteUInt(StateC);
        file.WriteUInt(SavedStateA);
        file.WriteUInt(SavedStateB);
        file.WriteUInt(SavedStateC);
        file.WriteInt(Counter);
        return 0;
    }

    /// <summary>
    /// Reads in the order WriteTo writes; version is not consulted.
    /// </summary>
    public void Load(ModFile file, int version)
    {
        StateA = file.ReadUInt();
        StateB = file.ReadUInt();
        StateC = file.ReadUInt();
        SavedStateA = file.ReadUInt();
        SavedStateB = file.ReadUInt();
        SavedStateC = file.ReadUInt();
        Counter = file.ReadInt();
    }

    public void ReadFrom(PooledPacket packet)
    {
        StateA = packet.ReadUInt32();
        StateB = packet.ReadUInt32();
        StateC = packet.ReadUInt32();
        SavedStateA = packet.ReadUInt32();
        SavedStateB = packet.ReadUInt32();
        SavedStateC = packet.ReadUInt32();
        Counter = packet.ReadInt32();
    }

    public void WriteStateTo(MessageWriter writer)
    {
        writer.WriteUInt32(StateA);
        writer.WriteUInt32(StateB);
        writer.WriteUInt32(StateC);
        writer.WriteUInt32(SavedStateA);
        writer.WriteUInt32(SavedStateB);
        writer.WriteUInt32(SavedStateC);
        writer.WriteInt32(Counter);
    }

    public void CopyFrom(XorShiftRandom other)
    {
        StateA = other.StateA;
        StateB = other.StateB;
        StateC = other.StateC;
        SavedStateA = other.SavedStateA;
        SavedStateB = other.SavedStateB;
        SavedStateC = other.SavedStateC;
        Counter = other.Counter;
    }

    public float NextFloat()
    {
        Counter++;
        // Shifts bind tighter than XOR: after Configure this is ((StateA << 13) ^ StateA) >> 19,
        // then ((StateA & 0xFFFFFFFE) << 12) ^ temp.
        uint temp = (StateA << LeftShiftA ^ StateA) >> ShiftRightA;
        StateA = (StateA & MaskA) << MaskedShiftA ^ temp;
        temp = (StateB << LeftShiftB ^ StateB) >> ShiftRightB;
        StateB = (StateB & MaskB) << MaskedShiftB ^ temp;
        temp = (StateC << LeftShiftC ^ StateC) >> ShiftRightC;
        StateC = (StateC & MaskC) << MaskedShiftC ^ temp;

        // The top 22 bits divided by 2^22 give a value in [0, 1): the largest, 4194303 / 4194304,
        // stays below 1.
        return ((float)((StateA ^ StateB ^ StateC) >> 10) / 4194304f);
    }

    public uint NextUInt()
    {
        Counter++;
        uint temp = (StateA << LeftShiftA ^ StateA) >> ShiftRightA;
        StateA = (StateA & MaskA) << MaskedShiftA ^ temp;
        temp = (StateB << LeftShiftB ^ StateB) >> ShiftRightB;
        StateB = (StateB & MaskB) << MaskedShiftB ^ temp;
        temp = (StateC << LeftShiftC ^ StateC) >> ShiftRightC;
        StateC = (StateC & MaskC) << MaskedShiftC ^ temp;

        return (StateA ^ StateB ^ StateC);
    }

    public int NextInt(int range)
    {
        // For a positive range the result runs from 0 to range - 1: with range 6, draws in [0,
        // 1/6) map to 0.
        return (UnityEngine.Mathf.FloorToInt((float)(NextFloat() * range)));
    }

    public float NextSkewedFloat(float amplitude, float midValue, float center = 0f)
    {
        // Makes the median sample 0.5 map to midValue: amplitude 10 and midValue 2.5 give exponent
        // 2, and 10 * 0.5^2 = 2.5. With midValue below amplitude, magnitudes stay in [0,
        // amplitude); a second draw picks the sign.
        float exponent = UnityEngine.Mathf.Log(midValue / amplitude) / UnityEngine.Mathf.Log(0.5f);
        float sample = NextFloat();
        float result = amplitude * UnityEngine.Mathf.Pow(sample, exponent);

        if (NextFloat() < 0.5f)
        {
            result = -result;
        }

        return (center + result);
    }

    public float NextSignedSkewedFloat(float amplitude, float midValue, float center = 0f)
    {
        // Uses three draws in all, two for magnitude and sign and one for the extra sign choice.
        float result = NextSkewedFloat(amplitude, midValue, 0f);

        if (NextFloat() < 0.5f)
        {
            result = -result;
        }

        return (center + result);
    }

    public void Configure(uint seedA = 390451501U, uint seedB = 613566701U, uint seedC = 858993401U)
    {
        uint allBits = uint.MaxValue;
        int bitsA = 31;
        int bitsB = 29;
        int bitsC = 28;

        // Each right shift is the register width minus the masked shift: 31 - 12 = 19, 29 - 4 =
        // 25, 28 - 17 = 11.
        ShiftRightA = bitsA - MaskedShiftA;
        ShiftRightB = bitsB - MaskedShiftB;
        ShiftRightC = bitsC - MaskedShiftC;
        // Subtraction binds tighter than shift, so this is allBits << 1 = 0xFFFFFFFE; the B and C
        // masks clear the low 3 and 4 bits.
        MaskA = allBits << 32 - bitsA;
        MaskB = allBits << 32 - bitsB;
        MaskC = allBits << 32 - bitsC;

        // Small seeds grow by doubling plus one until above 1 << 19 = 524288 (1 << 25 and 1 << 11
        // for B and C): seed 0 becomes 1, 3, 7 and so on up to 1048575. The default seeds already
        // exceed these bounds.
        while (seedA <= 1 << ShiftRightA)
        {
            seedA = (seedA << 1) + 1;
        }

        while (seedB <= 1 << ShiftRightB)
        {
            seedB = (seedB << 1) + 1;
        }

        while (seedC <= 1 << ShiftRightC)
        {
            seedC = (seedC << 1) + 1;
        }

        DebugAssert.Assert(seedA > 1 << ShiftRightA, string.Empty);
        StateA = seedA;
        DebugAssert.Assert(seedB > 1 << ShiftRightB, string.Empty);
        StateB = seedB;
        DebugAssert.Assert(seedC > 1 << ShiftRightC, string.Empty);
        StateC = seedC;
    }

    public void RestoreState()
    {
        StateA = SavedStateA;
        StateB = SavedStateB;
        StateC = SavedStateC;
    }

    public void SaveState()
    {
        SavedStateA = StateA;
        SavedStateB = StateB;
        SavedStateC = StateC;
    }
}
