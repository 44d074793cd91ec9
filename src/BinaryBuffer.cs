/// <summary>
/// Reads and writes little-endian 16-bit integers, bytes, bools, and short-packed vectors and
/// quaternions in a byte array. Every access goes through AdvanceOffset, which adds the static
/// BaseOffset and, for advancing calls, a cursor held in static fields shared by all instances, so
/// ResetBase should set a record's start before its fields are walked. Repeating an advancing call
/// with the same offset argument moves on field by field, which is how ReadVector3 and
/// ReadQuaternion read consecutive components; the *At variants never advance and address an
/// element by index.
/// </summary>
public class BinaryBuffer
{
    public byte[] Data;
    public static int BaseOffset;
    public static int RepeatCount;
    public static int LastOffset;
    private const float ShortScale = 32767f;
    private const float InverseShortScale = 3.051851E-05f;

    public BinaryBuffer(int size)
    {
        Data = new byte[size];
    }

    public BinaryBuffer(byte[] data)
    {
        Data = data;
    }

    public static void ResetBase(int offset)
    {
        BaseOffset = (LastOffset = offset);
        RepeatCount = 0;
    }

    public static void RestoreBase(int count)
    {
        // Rewinds the cursor to count bytes past the base: the next advancing access with offset 0
        // lands at BaseOffset + count.
        LastOffset = BaseOffset;
        RepeatCount = count;
    }

    /// <summary>
    /// After ResetBase(10), three ReadShort(0) calls hit 10, 12 and 14: the first matches
    /// LastOffset and adds RepeatCount 0, and each later one adds the bytes counted so far. A
    /// different offset argument restarts the count there; without advance only BaseOffset is added
    /// and the static state stays as it was.
    /// </summary>
    public static int AdvanceOffset(int offset, bool advance, int size = 0)
    {
        offset += BaseOffset;

        if (advance)
        {
            if (offset != LastOffset)
            {
                RepeatCount = 0;
                LastOffset = offset;
            }
            else
            {
                offset += RepeatCount;
            }

            RepeatCount += size;
        }
            
        return (offset);
    }

    public short ReadShort(int offset = 0, bool advance = true)
    {
        offset = AdvanceOffset(offset, advance, 2);

        // The cast takes the sign from the high byte, so bytes FF FF read as -1.
        return ((short)(Data[offset] + (Data[offset + 1] << 8)));
    }

    public short ReadShortAt(int offset, int index)
    {
        return ReadShort(offset + (index * 2), false);
    }

    public void WriteShort(int value, int offset = 0, bool advance = true)
    {
        offset = AdvanceOffset(offset, advance, 2);
        Data[offset] = (byte)value;
        Data[offset + 1] = (byte)(value >> 8);
    }

    public void WriteShortAt(int value, int offset, int index)
    {
        WriteShort(value, offset + (index * 2), false);
    }

    public void WriteVector3(UnityEngine.Vector3 vector, float scale, int offset = 0, bool advance = true)
    {
        // ReadVector3 also multiplies by its scale, so reading back needs the reciprocal: 1.25
        // written with scale 100 is stored as 125, and ReadVector3(0.01f) returns 1.25.
        vector *= scale;
        WriteShort((short)vector.x, offset, advance);
        WriteShort((short)vector.y, offset, advance);
        WriteShort((short)vector.z, offset, advance);
    }

    public UnityEngine.Vector3 ReadVector3(float scale, int offset = 0, bool advance = true)
    {
        return new UnityEngine.Vector3(ReadShort(offset, advance), ReadShort(offset, advance), ReadShort(offset, advance)) * scale;
    }

    public void WriteQuaternion(UnityEngine.Quaternion rotation, int offset = 0, bool advance = true)
    {
        // Components in [-1, 1] map to [-32767, 32767] with truncation, so 0.5 is stored as 16383
        // and reads back near 0.49998, InverseShortScale being about 1 / 32767.
        WriteShort((short)(rotation.x * ShortScale), offset, advance);
        WriteShort((short)(rotation.y * ShortScale), offset, advance);
        WriteShort((short)(rotation.z * ShortScale), offset, advance);
        WriteShort((short)(rotation.w * ShortScale), offset, advance);
    }

    public UnityEngine.Quaternion ReadQuaternion(int offset = 0, bool advance = true)
    {
        return new UnityEngine.Quaternion((float)ReadShort(offset, advance) * InverseShortScale, (float)ReadShort(offset, advance) * InverseShortScale, (float)ReadShort(offset, advance) * InverseShortScale, (float)ReadShort(offset, advance) * InverseShortScale);
    }

    public byte ReadByte(int offset = 0, bool advance = true)
    {
        offset = AdvanceOffset(offset, advance, 1);

        return Data[offset];
    }

    public byte ReadByteAt(int offset, int index)
    {
        return ReadByte(offset + index, false);
    }

    public void WriteByte(int value, int offset = 0, bool advance = true)
    {
        offset = AdvanceOffset(offset, advance, 1);
        Data[offset] = (byte)value;
    }

    public void WriteByteAt(int value, int offset, int index)
    {
        WriteByte(value, offset + index, false);
    }

    public sbyte ReadSByte(int offset = 0, bool advance = true)
    {
        return ((sbyte)ReadByte(offset, advance));
    }

    public sbyte ReadSByteAt(int offset, int index)
    {
        return ((sbyte)ReadByte(offset + index, false));
    }

    public void WriteSByte(int value, int offset = 0, bool advance = true)
    {
        // Negative values land in two's complement: -1 is stored as 255, and ReadSByte turns it
        // back into -1.
        WriteByte(value, offset, advance);
    }

    public void WriteSByteAt(int value, int offset, int index)
    {
        WriteByte(value, offset + index, false);
    }

    public void WriteBool(bool value, int offset = 0, bool advance = true)
    {
        WriteByte(value == true ? 1 : 0, offset, advance);
    }

    public void WriteBoolAt(bool value, int offset, int index)
    {
        WriteByte(value == true ? 1 : 0, offset + index, false);
    }

    public bool ReadBool(int offset = 0, bool advance = true)
    {
        return (0 != ReadByte(offset, advance));
    }

    public bool ReadBoolAt(int offset, int index)
    {
        return ReadBool(offset + index, false);
    }
}
