/// <summary>
/// 固定小数値による実数値を取り扱う構造体
/// </summary>
public struct FixedPoint
{
    // 小数値部のビット数
    public const int FractionBits = 32;
    // 小数値部のビット数の半分
    public const int HalfBits = FractionBits / 2;

    /// <summary>
    /// Entry i stands for input -1 + i/1000. MathHelper indexes it with ((v + 1) / 2) * 2000, so
    /// 2001 entries cover -1 through 1.
    /// </summary>
    public const int AcosTableSize = 2001;

    // マスク
    public const long FractionMask = 0x00000000ffffffff;

    /// <summary>
    /// The upper 32 bits hold the signed integer part.
    /// </summary>
    public const long IntegerMask = ~FractionMask;

    /// <summary>
    /// Raw value of 1.0; with FractionBits at 32 the format is signed Q32.32.
    /// </summary>
    public const long IntegerUnit = 1L << FractionBits;

    /// <summary>
    /// Raw value of 0.5. It is added before a floor shift to round, and division uses it as a size
    /// threshold.
    /// </summary>
    public const long RoundingHalf = IntegerUnit / 2;

    /// <summary>
    /// The value times 2^32, stored as a two's-complement long; every operator works on this field.
    /// </summary>
    public long RawValue;

    public FixedPoint(int value)
    {
        // Widening to long before the shift keeps the whole int range; for example -3 becomes -3 *
        // 2^32.
        RawValue = (long)value << FractionBits;
    }
    
    public FixedPoint(long rawValue)
    {
        RawValue = rawValue;
    }

    public FixedPoint(string text)
    {
        // Parses an optional '-', decimal digits and a fraction part, and stops at the first other
        // character. Empty text, a lone '-' or a leading non-digit give zero.
        RawValue = 0;

        if (text.Length <= 0)
        {
            return;
        }

        // i gathers integer digits and areal gathers fraction digits. decay is 0 before any '.',
        // and 10^k after k fraction digits.
        uint i = 0, areal = 0, decay = 0;

        int ndx = 0;

        bool neg = false;

        if (text[ndx] == '-')
        {
            if (text.Length == 1)
            {
                return;
            }

            ndx++;
            neg = true;
        }
        do
        {
            char ch = text[ndx];
            if (ch == '.')
            {
                decay = 1;
                continue;
            }

            uint v = (uint)(ch - '0');

            if (v > 9)
            {
                break;
            }

            if (decay != 0)
            {
                areal = areal * 10 + v;
                decay *= 10;

                // Stops after nine fraction digits, so 10^k still fits in a uint.
                if (decay >= 1000000000)
                {
                    break;
                }
            }
            else
            {
                i = i * 10 + v;
            }
        }
        while (++ndx < text.Length);

        SetIntegerPart((int)i);

        if (decay != 0)
        {
            // Rounds areal / decay to 32 fraction bits. For "2.5", areal 5 and decay 10 give (5 *
            // 2^32 + 5) / 10 = 2^31, which is 0.5.
            SetFractionRaw((int)((FixedMath.ToRaw(areal) + decay / 2) / decay));
        }

        if (neg)
        {
            // The sign is applied last to the whole magnitude, so "-2.5" is exactly the negation
            // of 2.5.
            RawValue = -RawValue;
        }
    }

    public static int ByteSize()
    {
        return 8;
    }

    public override string ToString()
    {
        return ((double)RawValue / (1L << FractionBits)).ToString();
    }

    public int ToInt()
    {
        // The arithmetic shift floors toward negative infinity, so -1.5 gives -2.
        return (int)(RawValue >> FractionBits);
    }

    public int RoundToInt()
    {
        // Adds 0.5 and then floors, so halves round up: 2.5 gives 3 and -2.5 gives -2.
        return (int)((RawValue + RoundingHalf) >> FractionBits);
    }

    public uint GetFraction()
    {
        // The low 32 bits are never negative. For negative values they pair with ToInt's floor;
        // for example -1.5 is integer -2 plus fraction 0.5.
        return (uint)(RawValue & FractionMask);
    }

    public void SetIntegerPart(int value)
    {
        // Keeps the fraction bits and replaces the integer bits. The int-times-long product
        // sign-extends a negative integer part.
        RawValue &= FractionMask;
        RawValue |= (value * IntegerUnit);
    }

    public void SetFractionRaw(int value)
    {
        RawValue &= IntegerMask;
        // The uint cast zero-extends, so a negative int sets high fraction bits without touching
        // the integer part.
        RawValue |= (uint)value;
    }

    public void SetZero()
    {
        RawValue = 0;
    }

    public void AssertValid()
    {
        DebugAssert.Assert((RawValue != 1311768465173141112), string.Empty);
    }

    public void SetCentiValue(int value)
    {
        // Reads value as hundredths and scales it by OneHundredth, so 25 gives about 0.25.
        this = new FixedPoint(FixedMath.ToRaw(value) + 50) * FixedMath.OneHundredth;
    }

    public static FixedPoint FromFloat(float value)
    {
        // The product is computed in double and then truncated toward zero by the long cast.
        return new FixedPoint() { RawValue = (long)(value * (double)IntegerUnit) };
    }

    public static FixedPoint FromCenti(int value)
    {
        var ret = new FixedPoint();
        ret.SetCentiValue(value);
        return ret;
    }

    public void SetMilliValue(int value)
    {
        // For non-negative input, adding 500 rounds value / 1000 to the nearest raw unit before
        // the truncating division.
        RawValue = (FixedMath.ToRaw(value) + 500) / 1000;
    }

    public static FixedPoint FromMilli(int value)
    {
        var ret = new FixedPoint();
        ret.SetMilliValue(value);
        return ret;
    }

    public void SetMicroValue(int value)
    {
        RawValue = (FixedMath.ToRaw(value) + 500000) / 1000000;
    }

    public static FixedPoint FromMicro(int value)
    {
        var ret = new FixedPoint();
        ret.SetMicroValue(value);
        return ret;
    }

    public static implicit operator FixedPoint(int value)
    {
        return new FixedPoint(value);
    }
    
    public static explicit operator int(FixedPoint value)
    {
        return value.ToInt();
    }

    public static implicit operator bool(FixedPoint value)
    {
        return value.RawValue != 0;
    }

    public double ToDouble()
    {
        return (double)RawValue / IntegerUnit;
    }

    public float ToFloat()
    {
        return (float)(RawValue / (double)IntegerUnit);
    }

    public static FixedPoint operator -(FixedPoint value)
    {
        return new FixedPoint() { RawValue = -value.RawValue };
    }

    /// <summary>
    /// Operates on a copy and returns it; C# assigns the result back for both x++ and ++x.
    /// </summary>
    public static FixedPoint operator ++(FixedPoint value)
    {
        value.RawValue += IntegerUnit;
        
        return value;
    }

    public static FixedPoint operator --(FixedPoint value)
    {
        value.RawValue -= IntegerUnit;

        return value;
    }

    public static FixedPoint operator +(FixedPoint lhs, FixedPoint rhs)
    {
        return new FixedPoint(lhs.RawValue + rhs.RawValue);
    }

    public static FixedPoint operator -(FixedPoint lhs, FixedPoint rhs)
    {
        return new FixedPoint(lhs.RawValue - rhs.RawValue);
    }

    public static FixedPoint operator +(FixedPoint lhs, int rhs)
    {
        return new FixedPoint(lhs.RawValue + FixedMath.ToRaw(rhs));
    }

    public static FixedPoint operator -(FixedPoint lhs, int rhs)
    {
        return new FixedPoint(lhs.RawValue - FixedMath.ToRaw(rhs));
    }

    public static FixedPoint operator <<(FixedPoint value, int shift)
    {
        return new FixedPoint(value.RawValue << shift);
    }

    public static FixedPoint operator >>(FixedPoint value, int shift)
    {
        return new FixedPoint(value.RawValue >> shift);
    }

    // 乗算
    public static FixedPoint operator *(FixedPoint lhs, FixedPoint rhs)
    {
        // ( a.i * 2^32 + a.d ) * ( b.i * 2^32 + b.d ) / 2^32
        // = a.i * b.i * 2^32 + a.i * b.d + a.d * b.i + a.d * b.d / 2^32
        long ai = lhs.ToInt();
        // ToInt floors and GetFraction is unsigned, so ai * 2^32 + ad equals the raw value
        // exactly, negatives included.
        long ad = lhs.GetFraction();

        long bi = rhs.ToInt();
        long bd = rhs.GetFraction();

        // ad and bd are below 2^32, so their product fits in 64 bits. It may pass through a
        // negative long, but reading it back as ulong restores it. Only its top 32 bits are kept,
        // which truncates the smallest term.
        long x1 = ad * bd;
        long x2 = ai * bd + ad * bi;
        long x3 = ai * bi;
        // Worked example 1.5 * 2.5: ai 1, ad 2^31, bi 2 and bd 2^31 give x3 = 2, x2 = 3 * 2^31 and
        // x1 >> 32 = 2^30. These total 15 * 2^30, which is 3.75.
        return new FixedPoint((x3 << FractionBits) + x2 + (long)((ulong)x1 >> FractionBits));
    }

    // 除算
    public static FixedPoint operator /(FixedPoint lhs, FixedPoint rhs)
    {
        long x = lhs.RawValue;
        FixedPoint abs_x = MathHelper.AbsFixed(lhs);
        // A dividend below 0.5 in magnitude has a raw value under 2^31, so it can be shifted a
        // full 32 bits without overflowing the long.
        if (abs_x.RawValue < RoundingHalf)
        {
            x <<= FractionBits;
            // 四捨五入
            if (x >= 0)
            {
                x += rhs.RawValue >> 1;
            }
            else
            {
                x -= rhs.RawValue >> 1;
            }
            return new FixedPoint(x / rhs.RawValue);
        }

        int smax = HalfBits;
        int abi = abs_x.ToInt();
        // smax is how far the divisor will be shifted right instead of shifting the dividend
        // further left. Integer parts under 2^6, 2^14 and 2^22 pick 8, 16 and 24, which keeps the
        // shifted dividend under 2^62.
        if ((abi & 0xffffffc0) == 0)
        {
            smax = 8;
        }
        else if ((abi & 0xffffc000) == 0)
        {
            smax = HalfBits;
        }
        else if ((abi & 0xffc00000) == 0)
        {
            smax = 24;
        }
        else
        {
            smax = FractionBits;
        }

        // x is now the raw dividend times 2^(32 - smax). Dividing by rhs.RawValue >> smax restores
        // the lhs * 2^32 / rhs quotient.
        x <<= FractionBits - smax;
        int s;
        // s takes back part of the divisor shift so small divisors keep their precision. A divisor
        // below 1 is not shifted at all, and one with an integer part under 2^(smax/2) is shifted
        // by half. The quotient is then shifted left by s to compensate.
        int bia = UnityEngine.Mathf.Abs(rhs.ToInt());
        if (bia == 0)
        {
            s = smax;
        }
        else if (bia < (1 << (smax >> 1)))
        {
            s = smax >> 1;
        }
        else
        {
            s = 0;
        }

        smax -= s;

        // 四捨五入
        if (x >= 0)
        {
            // Moves x away from zero by half of the shifted divisor's magnitude before the
            // truncating divide.
            x += MathHelper.AbsLong(rhs.RawValue) >> (smax + 1);
        }
        else
        {
            x -= MathHelper.AbsLong(rhs.RawValue) >> (smax + 1);
        }

        // Example 3.0 / 0.5: smax is 8, so x = 3 * 2^56. s is 8, leaving smax at 0. Adding 2^30
        // and dividing by 2^31 gives 3 * 2^25, and << 8 yields 3 * 2^33, which is 6.0.
        return new FixedPoint((x / (rhs.RawValue >> smax)) << s);
    }

    // 等しいか
    public static bool operator ==(FixedPoint lhs, FixedPoint rhs)
    {
        return (lhs.RawValue == rhs.RawValue);
    }

    public static bool operator !=(FixedPoint lhs, FixedPoint rhs)
    {
        return (lhs.RawValue != rhs.RawValue);
    }

    public override bool Equals(object obj)
    {
        return this == (FixedPoint)obj;
    }

    public override int GetHashCode()
    {
        return base.GetHashCode();
    }

    public static long operator ^(FixedPoint lhs, FixedPoint rhs)
    {
        // Returns the raw XOR, whose sign bit is set only when the operands differ in sign.
        return lhs.RawValue ^ rhs.RawValue;
    }

    // 等しいか
    public static bool operator ==(FixedPoint lhs, int rhs)
    {
        // Integer operands are shifted into raw form, so these comparisons are exact.
        return lhs.RawValue == FixedMath.ToRaw(rhs);
    }

    // 等しくないか
    public static bool operator !=(FixedPoint lhs, int rhs)
    {
        return (lhs.RawValue != FixedMath.ToRaw(rhs));
    }

    // 以上
    public static bool operator >=(FixedPoint lhs, FixedPoint rhs)
    {
        return lhs.RawValue >= rhs.RawValue;
    }

    // より大きい
    public static bool operator >(FixedPoint lhs, FixedPoint rhs)
    {
        return lhs.RawValue > rhs.RawValue;
    }

    // 未満ですか？
    public static bool operator <(FixedPoint lhs, FixedPoint rhs)
    {
        return lhs.RawValue < rhs.RawValue;
    }

    // 以下ですか？
    public static bool operator <=(FixedPoint lhs, FixedPoint rhs)
    {
        return lhs.RawValue <= rhs.RawValue;
    }

    // 整数値比較
    public static bool operator <(int lhs, FixedPoint rhs)
    {
        return FixedMath.ToRaw(lhs) < rhs.RawValue;
    }

    public static bool operator >(int lhs, FixedPoint rhs)
    {
        return FixedMath.ToRaw(lhs) > rhs.RawValue;
    }

    public static bool operator >=(int lhs, FixedPoint rhs)
    {
        return FixedMath.ToRaw(lhs) >= rhs.RawValue;
    }

    public static bool operator <=(int lhs, FixedPoint rhs)
    {
        return FixedMath.ToRaw(lhs) <= rhs.RawValue;
    }

    public static bool operator <(FixedPoint lhs, int rhs)
    {
        return lhs.RawValue < FixedMath.ToRaw(rhs);
    }

    public static bool operator <=(FixedPoint lhs, int rhs)
    {
        return lhs.RawValue <= FixedMath.ToRaw(rhs);
    }
    
    public static bool operator >(FixedPoint lhs, int rhs)
    {
        return lhs.RawValue > FixedMath.ToRaw(rhs);
    }
    
    public static bool operator >=(FixedPoint lhs, int rhs)
    {
        return lhs.RawValue >= FixedMath.ToRaw(rhs);
    }

    public static FixedPoint operator *(int lhs, FixedPoint rhs)
    {
        // Only one operand carries the 2^32 factor, so the raw value is multiplied directly with
        // no rescale.
        return new FixedPoint(lhs * rhs.RawValue);
    }
    
    public static FixedPoint operator *(FixedPoint lhs, int rhs)
    {
        return new FixedPoint(lhs.RawValue * rhs);
    }

    public static FixedPoint operator /(int lhs, FixedPoint rhs)
    {
        // Promotes the integer and uses the full fixed-point division.
        return new FixedPoint(lhs) / rhs;
    }

    public static FixedPoint operator /(FixedPoint lhs, int rhs)
    {
        // Divides the raw value, truncating toward zero in raw units.
        return new FixedPoint(lhs.RawValue / rhs);
    }

    public static FixedPoint operator -(int lhs, FixedPoint rhs)
    {
        return new FixedPoint(FixedMath.ToRaw(lhs) - rhs.RawValue);
    }

    public static FixedPoint operator +(int lhs, FixedPoint rhs)
    {
        return new FixedPoint(FixedMath.ToRaw(lhs) + rhs.RawValue);
    }

    public static FixedPoint operator *(short lhs, FixedPoint rhs)
    {
        return new FixedPoint(lhs * rhs.RawValue);
    }

    public static FixedPoint operator *(FixedPoint lhs, short rhs)
    {
        return new FixedPoint(lhs.RawValue * rhs);
    }

    public static FixedPoint operator /(short lhs, FixedPoint rhs)
    {
        return new FixedPoint((int)lhs) / rhs;
    }

    public static FixedPoint operator -(short lhs, FixedPoint rhs)
    {
        return new FixedPoint(FixedMath.ToRaw(lhs) - rhs.RawValue);
    }

    public static FixedPoint operator *(sbyte lhs, FixedPoint rhs)
    {
        return new FixedPoint(lhs * rhs.RawValue);
    }

    public static FixedPoint operator *(FixedPoint lhs, sbyte rhs)
    {
        return new FixedPoint(lhs.RawValue * rhs);
    }

    public static FixedPoint operator /(sbyte lhs, FixedPoint rhs)
    {
        return new FixedPoint((int)lhs) / rhs;
    }

    public static FixedPoint operator +(sbyte lhs, FixedPoint rhs)
    {
        return new FixedPoint(FixedMath.ToRaw(lhs) + rhs.RawValue);
    }

    public static FixedPoint operator -(sbyte lhs, FixedPoint rhs)
    {
        return new FixedPoint(FixedMath.ToRaw(lhs) - rhs.RawValue);
    }
}
