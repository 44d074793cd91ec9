/*
 * Gathers float, quaternion and vector helpers for Unity types, together with fixed-point routines
 * built on FixedPoint operators and the FixedMath tables. The IsGreater/IsLess and
 * ApproximatelyEqual helpers widen or narrow each comparison by Epsilon. Parsing and formatting
 * use the invariant culture, so '.' is the decimal point. Several fixed-point functions chain:
 * PowFixed feeds NaturalLogFixed into ExpFixed, FixedPoint division relies on AbsFixed and
 * AbsLong, and the sine and acos lookups need FixedMath.LoadTables to have filled their tables.
 * SquadQuaternion is built from SquadTangent, QuaternionLog and QuaternionExp.
 */
using System;
using System.Globalization;
using UnityEngine;

/// <summary>
/// 数学関数クラス
/// </summary>
public static partial class MathHelper
{
    /// <summary>
    /// Shared tolerance for the float comparisons below.
    /// </summary>
    public const float Epsilon = 0.0001f;

    public const float TwoPi = 2.0f * Mathf.PI;

    public const float HalfPi = 0.5f * Mathf.PI;

    public const double ExactIntegerLimit = 16777216.0;

    // 変数の2乗を返す
    public static float Square(float value)
    {
        return value * value;
	}

    // 変数の2乗を返す
    public static int SquareInt(int value)
    {
        return value * value;
	}

	// 変数が0かどうか
	public static bool IsZero(float value)
	{
		return (Mathf.Abs(value) < Epsilon);
	}

	// 変数の符号を返す（+1|0|-1）
	public static int Sign(int value)
	{
		// Subtracting the two 0-or-1 tests gives 1, 0 or -1.
		return ((value > 0) ? 1 : 0) - ((value < 0) ? 1 : 0);
	}

	/// 変数lhsと変数rhsが同じかどうか
	public static bool ApproximatelyEqual(float lhs, float rhs)
	{	
		return (Mathf.Abs(lhs - rhs) < Epsilon);
	}

    /// 変数lhsと変数rhsが同じかどうか
    public static bool ApproximatelyEqual(double lhs, double rhs)
    {
        // The double overload still uses the float Epsilon of 0.0001.
        return (Math.Abs(lhs - rhs) < Epsilon);
    }

    public static long AbsLong(long value)
    {
        return value >= 0 ? value : -value;
    }

    // 変数lhsが変数rhsより大きいかどうか
    public static bool IsGreaterThan(float lhs, float rhs)
	{
		return (lhs > (rhs + Epsilon));
	}

	// 変数lhsが変数rhsより小さいかどうか
	public static bool IsLessThan(float lhs, float rhs)
	{
		return (lhs < (rhs - Epsilon));
	}

	// 変数lhsが変数rhs以下かどうか
	public static bool IsLessOrEqual(float lhs, float rhs)
	{
		return (lhs <= (rhs + Epsilon));
	}

	// 変数lhsが変数rhs以上かどうか
	public static bool IsGreaterOrEqual(float lhs, float rhs)
	{
		return (lhs >= (rhs - Epsilon));
	}

	// 変数lhsが変数rhsより大きいかどうか
	public static bool IsGreaterWithMargin(float lhs, float rhs)
	{
		// Unlike IsGreaterThan, a difference of exactly Epsilon counts as greater.
		return (lhs >= (rhs + Epsilon));
	}

    public static double Max(double lhs, double rhs)
    {
        return lhs > rhs ? lhs : rhs;
    }

    // 実数値を整数値に変換する
    public static int TruncateToInt(float value)
	{
		// Floor for positives and ceiling for negatives both round toward zero, so -2.7 gives -2.
		return (value >= 0.0f) ? Mathf.FloorToInt(value)
				 : Mathf.CeilToInt(value);
	}

	// 変数fromと変数toの線形補間（パーセント指定）
	public static Vector3 LerpVector3(Vector3 from, Vector3 to, float rate)
	{
		return (1.0f - rate) * from + rate * to;
	}

	/// <summary>
	/// 指定値を注釈付きの範囲に収める
	/// </summary>
	/// <returns>
	/// 補正後の値
	/// </returns>
	public static float ClampWithOffset(float value, float limit, float scale = 1.0f, float margin = 0.0f)
	{
		limit *= scale;

		// With limit 2, scale 1 and margin 0.5 the range is [-0.5, 2.5], so 3 becomes 2.5. With
		// limit -2 the range is [-2.5, 0.5].
		return
			// limitが0未満→limit < 0
			//	→値が負数	value < limit - margin
			//	→値が正数	0.0f
			// limitが0以上→0 <= limit
			//	→値が正数	limit + margin < value
			//	→値が負数	0.0f
			(limit < 0.0f)
			? Mathf.Clamp(value, limit - margin, margin)
			: Mathf.Clamp(value, -margin, limit + margin);
	}

	public static float PowOrFloor(float value, float exponent, float minimum)
	{
		// Values at or below 1 are not raised but are floored at minimum; value 0.5 with minimum
		// 0.8 gives 0.8.
		return (value > 1.0f) ? Mathf.Pow(value, exponent) : Mathf.Max(minimum, value);
	}

	// 2で割れなくなるまでの回数
	public static int BitLength(int value)
	{
		int count = 0;

		// Counts shifts until zero, which is the number of significant bits. 5 (binary 101) gives
		// 3, and zero or negative input gives 0.
		while (value > 0)
		{
			value >>= 1;

			count += 1;
		}

		return count;
	}

	// 「エルミート曲線」で補間を行う
	public static Vector3 CatmullRomVector3(Vector3 p0, Vector3 p1, Vector3 p2, Vector3 p3, float t)
    {
        float t2 = t * t;
		float t3 = t2 * t;

		// Each tangent is half the difference of the neighbouring points. At t 0 only h00 is
		// nonzero and at t 1 only h10 is, so the curve runs from p1 to p2, and p0 and p3 only
		// shape it.
		Vector3 m0 = 0.5f * (p2 - p0);
		Vector3 m1 = 0.5f * (p3 - p1);

		float h00 = 2.0f * t3 - 3.0f * t2 + 1.0f;
		float h10 = -2.0f * t3 + 3.0f * t2;
		float h01 = t3 - 2.0f * t2 + t;
		float h11 = t3 - t2;

		return
			h00 * p1 + h10 * p2 +
			h01 * m0 + h11 * m1;
    }

	// 「エルミート曲線」で補間を行う
	public static float CatmullRom(float p0, float p1, float p2, float p3, float t)
	{
		float t2 = t * t;
		float t3 = t2 * t;

		// Same Hermite form as CatmullRomVector3, applied to a single component.
		float m0 = 0.5f * (p2 - p0);
		float m1 = 0.5f * (p3 - p1);

		float h00 = 2.0f * t3 - 3.0f * t2 + 1.0f;
		float h10 = -2.0f * t3 + 3.0f * t2;
		float h01 = t3 - 2.0f * t2 + t;
		float h11 = t3 - t2;

		return
			h00 * p1 + h10 * p2 +
			h01 * m0 + h11 * m1;
	}

	// 「クォータニオン補間」でで補間を行う
	public static Quaternion SquadQuaternion(Quaternion prev, Quaternion start, Quaternion end, Quaternion next, float t)
    {
        Quaternion q0, q1;
        
		// 制御点0,1間
		q0 = SquadTangent(prev, start, end);

        // 制御点1,2間
        q1 = SquadTangent(start, end, next);

        // 2t(1-t) is zero at both ends, so the result is start at t 0 and end at t 1. The inner
        // control rotations only bend the path in between.
        float t0 = 2.0f * t * (1.0f - t);

		// 中間1,中間2間
		Quaternion p01 = SlerpRotation(start, end, t);

        // 曲線の補間
        Quaternion p10= SlerpRotation(q0, q1, t);

		// 現在の曲線位置の計算
		return SlerpRotation(p01, p10, t0);
    }

    public static Quaternion SquadTangent(Quaternion prev, Quaternion current, Quaternion next)
    {
        // The conjugate serves as the inverse, which holds only for unit quaternions.
        Quaternion isb = Conjugate(current);

		Quaternion isb_q0 = QuaternionLog(isb * prev);
		Quaternion isb_q2 = QuaternionLog(isb * next);

		// Forms -(log(c⁻¹·prev) + log(c⁻¹·next)) / 4. w is scaled too, but QuaternionLog has
		// already set it to 0.
		Quaternion isb_q0q2 =
			new Quaternion(
				-0.25f * (isb_q0.x + isb_q2.x),
				-0.25f * (isb_q0.y + isb_q2.y),
				-0.25f * (isb_q0.z + isb_q2.z),
				-0.25f * (isb_q0.w + isb_q2.w));

		// Mapping back with exp and applying current gives the inner control rotation beside
		// current.
		return current * QuaternionExp(isb_q0q2);
    }

    // 球面線形補間を行う
    public static Quaternion SlerpRotation(Quaternion from, Quaternion to, float t)
    {
        return Quaternion.Slerp(from, to, t);
    }

   public static Quaternion Conjugate(Quaternion rotation)
    {
        return
			new Quaternion(-rotation.x,
					 -rotation.y,
					 -rotation.z,
					  rotation.w);
	}

	public static Quaternion QuaternionLog(Quaternion rotation)
    {
        Quaternion ret = rotation;

		// The log of a unit quaternion has zero w, and its vector part is scaled by theta /
		// sin(theta).
		ret.w = 0;

		// When |w| is 1 or more, or sin(theta) is tiny, x, y and z are returned unscaled, which
		// avoids dividing by a near-zero sine.
		if (Mathf.Abs(rotation.w) < 1.0f)
		{
			float theta = Mathf.Acos(rotation.w);
			float s = Mathf.Sin(theta);

			if (Mathf.Abs(s) > 0.0001)
			{
				float d = theta / s;

				ret.x = rotation.x * d;
				ret.y = rotation.y * d;
				ret.z = rotation.z * d;
			}
		}

		return ret;
	}

    public static Quaternion QuaternionExp(Quaternion rotation)
    {
        Quaternion ret = rotation;

        // The length of the vector part is the angle; the input's w is ignored.
        float theta = Mathf.Sqrt(rotation.x * rotation.x + rotation.y * rotation.y + rotation.z * rotation.z);
		float s = Mathf.Sin(theta);

		ret.w = Mathf.Cos(theta);

		// Near theta zero the sin(theta) / theta scale is skipped, leaving the vector part as
		// given.
		if (Mathf.Abs(s) > 0.0001)
		{
			float d = s / theta;

			ret.x = d * rotation.x;
			ret.y = d * rotation.y;
			ret.z = d * rotation.z;
		}

		return ret;
	}

    // 文字列からdouble型へ変換する
    public static bool TryParseDouble(string text, out double result)
    {
        // NumberStyles.Any admits signs, exponents, thousands separators and currency symbols.
        bool ret = double.TryParse(text, NumberStyles.Any, CultureInfo.InvariantCulture, out result);
        return ret;
    }

    public static bool TryParseFloat(string text, out float result)
    {
        bool ret = float.TryParse(text, NumberStyles.Any, CultureInfo.InvariantCulture, out result);
        return ret;
    }

    // 文字列からdouble型へ変換する（例外処理なし）
    public static double ParseDouble(string text)
    {
        // Unlike the Try versions, double.Parse throws on text it cannot read.
        double ret = double.Parse(text,
            NumberStyles.Any, CultureInfo.InvariantCulture);
        return ret;
	}
	public static float ParseFloat(string text)
	{
		float ret = float.Parse(text,
			NumberStyles.Any, CultureInfo.InvariantCulture);
		return ret;
	}

    // double型から文字列へ変換する
    public static string FormatInvariant(double value)
    {
        return value.ToString(CultureInfo.InvariantCulture);
    }

    // 整数値を剰余する
    public static int WrapInt(int value, int range)
	{
		// A non-positive range has no valid result, so 0 is returned.
		if (range <= 0)
		{
			return 0;
		}

		// Uses repeated subtraction rather than %, so negatives land in [0, range); -5 with range
		// 360 gives 355. The loop count grows with |value| / range.
		while (value >= range)
		{
			value -= range;
		}
		while (value < 0)
		{
			value += range;
		}

		return value;
	}

	public static float WrapFloat(float value, float range)
	{
		// Same wrapping as WrapInt for floats, yielding [0, range).
		if (range <= 0.0f)
		{
			return 0.0f;
		}

		while (value >= range)
		{
			value -= range;
		}
		while (value < 0.0f)
		{
			value += range;
		}

		return value;
	}

	// 実数値を剰余する
	public static float WrapFloatSymmetric(float value, float range)
	{
		// The result lies in [-range/2, range/2), so 270 with range 360 gives -90.
		while (value >= (range * 0.5f))
		{
			value -= range;
		}
		while (value < -(range * 0.5f))
		{
			value += range;
		}

		return value;
	}

	// ２つの数値について、一方が指定値であれば他方を優先する
	public static float ReplaceIfEqual(float value, float replacement, float target)
	{
		// Exact float equality, without Epsilon.
		return (value == target) ? replacement : value;
	}

	// 値が指定値未満であれば代わりの値を返す
	public static float ReplaceIfLess(float value, float replacement, float threshold)
	{
		return (value < threshold) ? replacement : value;
	}

	// X軸回転行列を求める
	public static Matrix4x4 RotationMatrixX(float angle)
	{
		// Quaternion.Euler takes the angle in degrees.
		return Matrix4x4.TRS(Vector3.zero, Quaternion.Euler(angle, 0.0f, 0.0f), Vector3.one);
	}

	// Y軸回転行列を求める
	public static Matrix4x4 RotationMatrixY(float angle)
	{
		return Matrix4x4.TRS(Vector3.zero, Quaternion.Euler(0.0f, angle, 0.0f), Vector3.one);
	}

    public static FixedPoint AbsFixed(FixedPoint value)
    {
        return (value.RawValue >= 0) ? value : -value;
    }

    public static FixedPoint Min(FixedPoint lhs, FixedPoint rhs)
    {
        // Ties return rhs, and Max behaves the same way.
        return (lhs.RawValue < rhs.RawValue) ? lhs : rhs;
    }

    public static FixedPoint Max(FixedPoint lhs, FixedPoint rhs)
	{
		return (lhs.RawValue > rhs.RawValue) ? lhs : rhs;
	}

    public static FixedPoint ClampFixed(FixedPoint value, FixedPoint min, FixedPoint max)
    {
        if (value < min)
        {
            return min;
        }
        
        if (value > max)
        {
            return max;
        }
        
        return value;
    }

    public static FixedPoint ClampUnit(FixedPoint value)
    {
        if (value < FixedMath.Zero)
        {
            return FixedMath.Zero;
        }

        if (value > FixedMath.One)
        {
            return FixedMath.One;
        }

        return value;
    }

    public static bool SameSign(FixedPoint lhs, FixedPoint rhs)
    {
        // Only the sign bits of the XOR are tested, so zero counts as positive: SameSign(0, 5) is
        // true and SameSign(0, -5) is false.
        return ((lhs.RawValue ^ rhs.RawValue) & long.MinValue) == 0;
    }

    public static bool DifferentSign(FixedPoint lhs, FixedPoint rhs)
    {
        return ((lhs.RawValue ^ rhs.RawValue) & long.MinValue) != 0;
    }

    public static FixedPoint SquareFixed(FixedPoint value)
    {
        return value * value;
    }

    public static int SquareInteger(int value)
    {
        return value * value;
	}

	public static FixedPoint NaturalLogFixed(FixedPoint value)
    {
        // Both 1 and any value at or below 0 return 0.
        if (value == 1)
        {
            return FixedMath.Zero;
        }
        if (value <= 0)
        {
            return FixedMath.Zero;
        }

        int n = 0;

        // Range reduction multiplies by e (lowering n) or divides by e (raising n) until value
        // lies in [0.735, 2), since ln(v) = ln(v·e^-n) + n. For example, 5 is divided once to
        // about 1.839 with n at 1.
        if (value < FixedPoint.FromMilli(735))
        {
            do
            {
                n--;
                value *= FixedMath.E;
            }
            while (value < FixedPoint.FromMilli(735));
        }
        else
        {
            while (value.RawValue >= FixedMath.ToRaw(2))
            {
                value /= FixedMath.E;
                n++;
            }
        }

        // The series ln(1 + u) = u - u²/2 + u³/3 - … runs on u = value - 1, which here lies in
        // about [-0.265, 1).
        value -= 1;

        FixedPoint x2 = value;
        FixedPoint y = value;
        FixedPoint ny = FixedMath.One;

        // Each pass multiplies x2 by -u and divides by the next k in raw integer division. The
        // loop ends when a term truncates to zero, so u near 1 needs many passes. For 5, ln(1.839)
        // ≈ 0.609 plus n = 1 gives about 1.609.
        for (int i = 1; ny != 0;)
        {
            x2 *= -value;
            ny = x2 / (i += 1);
            y += ny;
        }

        return y + n;
    }

    public static FixedPoint ExpFixed(FixedPoint value)
    {
        FixedPoint x;
        FixedPoint y = FixedMath.One;
        FixedPoint nx = FixedMath.One;

        // Below -20 the result is returned as zero instead of summing the series.
        if (value < -20)
        {
            return FixedMath.Zero;
        }

        DebugAssert.Assert((value <= 28), string.Empty);

        // Taylor series: each term nx is the previous one times value / i, and terms are added in
        // raw form until one reaches zero.
        for (int i = 1; nx != 0; i++)
        {
            x.RawValue = value.RawValue / i;
            nx *= x;
            y.RawValue += nx.RawValue;
        }

        return y;
    }

    public static FixedPoint PowFixed(FixedPoint value, FixedPoint exponent)
    {
        // A zero base gives 0, even for exponent 0.
        if (value.RawValue == 0)
        {
            return FixedMath.Zero;
        }
        // The tested bit is the exponent's lowest integer bit. A negative base with an odd integer
        // part gives a negated result, so (-2)^3 becomes -exp(3 · ln 2) ≈ -8. Any other negative
        // base uses |value|.
        if ((value < 0) && ((exponent.RawValue & FixedMath.ToRaw(1)) != 0))
        {
            return -ExpFixed(exponent * NaturalLogFixed(-value));
        }

        return ExpFixed(exponent * NaturalLogFixed(AbsFixed(value)));
    }

    public static FixedPoint SqrtFixed(FixedPoint value)
    {
        if (value.RawValue == 0)
        {
            return FixedMath.Zero;
        }

        int n;
        int v = value.ToInt();

        // n is half the shift that normalises the integer part. Integer parts below 2^8, 2^16 and
        // 2^24 pick 4, 8 and 12, zero picks 0 and larger ones 16, which keeps x below 2^64.
        if (v == 0)
        {
            n = 0;
        }
        else if ((v & 0xffffff00) == 0)
        {
            n = 4;
        }
        else if ((v & 0xffff0000) == 0)
        {
            n = 8;
        }
        else if ((v & 0xff000000) == 0)
        {
            n = 12;
        }
        else
        {
            n = 16;
        }

        // x = raw · 2^(32 - 2n), so its integer square root is sqrt(raw) · 2^(16 - n). Shifting
        // back by n gives sqrt(raw) · 2^16, the raw root.
        ulong x = (ulong)value.RawValue << (32 - 2 * n);

        // Integer Newton iteration from x/2 + 1. It stops once the estimate no longer decreases,
        // leaving nz = floor(sqrt(x)). For 4.0, n is 4, x = 2^58, the root is 2^29, and << 4 gives
        // 2^33, which is 2.0.
        ulong nz = (x >> 1) + 1;

        ulong y = (nz + x / nz) >> 1;

        while (y < nz)
        {
            nz = y;
            y = (nz + x / nz) >> 1;
        }

        return new FixedPoint((long)(nz << n));
    }

    public static FixedPoint PolynomialAngleFixed(FixedPoint dy, FixedPoint dx)
    {
        FixedPoint abx = AbsFixed(dy);

        // When |dy| is at most |dx| / 65536 the angle is taken as exactly 0 or Pi. This also
        // covers dx and dy both 0, returning 0 before any division.
        if (abx.RawValue <= (AbsFixed(dx).RawValue >> 16))
        {
            return (dx >= 0) ? FixedMath.Zero : FixedMath.Pi;
        }

        FixedPoint by4 = FixedMath.Pi / 4;
        
        FixedPoint y;

        // Approximates the angle of (dx, dy) in radians. It uses a cubic in r = (dx - |dy|)/(dx +
        // |dy|) around Pi/4, or around 3Pi/4 for dx < 0, and the result takes the sign of dy. For
        // dy 1 and dx 0, r is -1, giving -0.1963 + 0.9817 + 0.7854 ≈ 1.5708.
        if (dx >= 0)
        {
            FixedPoint bb = (dx - abx) / (dx + abx);

            y = (FixedMath.MicroFixed(196300) * bb * bb * bb - FixedMath.MicroFixed(981700) * bb + by4);
        }
        else
        {
            FixedPoint bb = (dx + abx) / (abx - dx);

            y = (FixedMath.MicroFixed(196300) * bb * bb * bb - FixedMath.MicroFixed(981700) * bb + by4 * 3);
        }

        if (dy < 0)
        {
            return -y;
        }

        return y;
    }

    public static int DecrementIntPart(FixedPoint value)
    {
        // Adding one unit minus one raw step and then flooring yields the ceiling: 2.5 gives 3,
        // 2.0 stays 2 and -1.5 gives -1.
        value.RawValue += uint.MaxValue;

        return value.ToInt();
    }

    public static FixedPoint SignFixed(FixedPoint value)
    {
        return new FixedPoint(((value.RawValue > 0) ? 1 : 0) - ((value.RawValue < 0) ? 1 : 0));
    }

    public static FixedPoint LerpFixed(FixedPoint from, FixedPoint to, FixedPoint rate)
    {
        // rate is not clamped, so values outside [0, 1] extrapolate.
        return from * (1 - rate) + to * rate;
    }

    public static FixedPoint LerpFixedBySign(FixedPoint center, FixedPoint negative, FixedPoint positive, FixedPoint rate)
    {
        // A non-negative rate moves toward positive; a negative rate moves toward negative by
        // |rate|.
        if (rate >= 0)
        {
            return LerpFixed(center, positive, rate);
        }
        else
        {
            return LerpFixed(center, negative, -rate);
        }
    }

    public static FixedPoint LookupAcosNearest(FixedPoint value)
    {
        // The index ((v + 1) / 2) · 2000 is floored, not rounded, and then clamped to 0..2000. v 0
        // reads entry 1000, and v 0.0015 gives 1001.5 and reads 1001.
        int n = (((value + FixedMath.One) >> 1) * 2000).ToInt();

        return FixedMath.AcosTable[Mathf.Clamp(n, 0, 2000)];
    }

    public static FixedPoint LookupAcosInterpolated(FixedPoint value)
    {
        // Inputs at or beyond ±1 return the end entries, which also keeps n + 1 within the
        // 2001-entry table.
        if (value <= -1)
        {
            return FixedMath.AcosTable[0];
        }
        if (value >= 1)
        {
            return FixedMath.AcosTable[2000];
        }

        FixedPoint x = ((value + FixedMath.One) >> 1) * 2000;
        int n = x.ToInt();

        FixedPoint first = FixedMath.AcosTable[n];
        FixedPoint second = FixedMath.AcosTable[(n + 1)];

        // Blends the two neighbouring entries by the fractional part of the index.
        return LerpFixed(first, second, x - n);
    }

    public static FixedPoint InterpolateSin(FixedPoint angle)
    {
        // angle is in table units. Its floored integer part picks the entry and the fraction
        // blends toward the next, with the mask wrapping 4095 to 0.
        int n = angle.ToInt();

        FixedPoint x = FixedMath.SinTable[n & 0xfff];
        FixedPoint y = FixedMath.SinTable[(n + 1) & 0xfff];

        return LerpFixed(x, y, (angle - n));
    }

    public static FixedPoint InterpolateCos(FixedPoint angle)
    {
        // 1024 units is a quarter of the 0x1000 period, which turns the sine lookup into cosine.
        return InterpolateSin(angle + 1024);
    }

    public static FixedPoint SqrtFixedBinary(FixedPoint value)
    {
        if (value <= 0)
        {
            return FixedMath.Zero;
        }

        int n = 0;

        // Each 2-bit shift scales the value by 4 and its root by 2, so n counts root bits. Both
        // branches leave the value in [0.25, 1).
        if ((value.RawValue & FixedPoint.IntegerMask) != 0)
        {
            do
            {
                value.RawValue >>= 2;

                n++;

            }
            while ((value.RawValue & FixedPoint.IntegerMask) != 0);
        }
        else
        {
            while ((value.RawValue & 0xffffffff) < 0x40000000)
            {
                value.RawValue <<= 2;
                n--;
            }
        }

        // x starts at about 0.5, the root of 0.25. nz tracks x² and ny mirrors x, so nz + x·2^-i +
        // 2^-(2i+2) is the square of x + 2^-(i+1).
        FixedPoint x = FixedPoint.FromCenti(50);

        FixedPoint nz = FixedMath.Quarter;
        FixedPoint ny = FixedMath.Half;

        // Tries adding each bit from 1/4 down, keeping it while the square of the result stays at
        // or below the normalised value.
        for (int i = 1; i < 16; i++)
        {
            FixedPoint t;

            t = nz + (ny >> i) + (FixedMath.One >> ((2 * i) + 2));

            if (t <= value)
            {
                x += (FixedMath.One >> (i + 1));

                nz = t;

                ny += (FixedMath.One >> (i + 1));
            }
        }

        // Undoes the normalisation. For example, 2.0 became 0.5 with n = 1, and its root ≈ 0.7071
        // shifted left once is ≈ 1.414.
        if (n > 0)
        {
            return (x << n);
        }

        return (x >> (-n));
    }

    public static FixedPoint DeadZoneFixed(FixedPoint value, FixedPoint center, FixedPoint width)
    {
        // Inside [center - width, center + width] the result is center; outside it, the value
        // moves toward center by width. With center 0 and width 1, 3 maps to 2 and -0.5 maps to 0.
        if (value > (center + width))
        {
            return value - width;
        }

        if (value < (center - width))
        {
            return value + width;
        }

        return center;
    }

    // 左手系⇔右手系で符号を反転する
    public static Quaternion FlipQuaternion(this Quaternion rotation, CMirrorQuaternion.MirrorAxis axis)
    {
        switch (axis)
        {
            // Mirroring across the plane normal to one axis keeps that axis' imaginary component
            // and negates the other two. This matches FlipVector3 negating that one coordinate.
            case CMirrorQuaternion.MirrorAxis.X:
                rotation = new Quaternion(rotation.x, -rotation.y, -rotation.z, rotation.w);
                break;

            case CMirrorQuaternion.MirrorAxis.Y:
                rotation = new Quaternion(-rotation.x, rotation.y, -rotation.z, rotation.w);
                break;

            case CMirrorQuaternion.MirrorAxis.Z:
                rotation = new Quaternion(-rotation.x, -rotation.y, rotation.z, rotation.w);
                break;

            // The R axes instead pre-multiply by a 180-degree turn about the axis; unlisted values
            // return the rotation unchanged.
            case CMirrorQuaternion.MirrorAxis.RX:
                rotation = Quaternion.Euler(180.0f, 0.0f, 0.0f) * rotation;
                break;

            case CMirrorQuaternion.MirrorAxis.RY:
                rotation = Quaternion.Euler(0.0f, 180.0f, 0.0f) * rotation;
                break;

            case CMirrorQuaternion.MirrorAxis.RZ:
                rotation = Quaternion.Euler(0.0f, 0.0f, 180.0f) * rotation;
                break;
        }

        return rotation;
    }

    // 左手系⇔右手系で符号を反転する
    public static Vector3 FlipVector3(this Vector3 vector, CMirrorQuaternion.MirrorAxis axis)
    {
        // Only X, Y and Z change the vector; the R axes and any other value leave it as is.
        switch (axis)
        {
            case CMirrorQuaternion.MirrorAxis.X:
                vector.x = -vector.x;
                break;

            case CMirrorQuaternion.MirrorAxis.Y:
                vector.y = -vector.y;
                break;

            case CMirrorQuaternion.MirrorAxis.Z:
                vector.z = -vector.z;
                break;
        }

        return vector;
    }
    
    // 等しいか（ぬるくチェック）
    public static bool IsApproximatelyEqual(this Quaternion lhs, Quaternion rhs)
    {
        // Compares components one by one, so q and -q, which describe the same rotation, count as
        // different.
        return
            Mathf.Approximately(lhs.x, rhs.x) &&
            Mathf.Approximately(lhs.y, rhs.y) &&
            Mathf.Approximately(lhs.z, rhs.z) &&
            Mathf.Approximately(lhs.w, rhs.w);
    }

    // 等しいか（ぬるくチェック）
    public static bool IsApproximatelyEqual(this Vector3 lhs, Vector3 rhs)
    {
        return
            Mathf.Approximately(lhs.x, rhs.x) &&
            Mathf.Approximately(lhs.y, rhs.y) &&
            Mathf.Approximately(lhs.z, rhs.z);
    }

    public static void ApplyMatrixToTransform(this Transform transform, ref Matrix4x4 matrix)
    {
        // MultiplyPoint of the origin yields the translation column.
        transform.localPosition = matrix.MultiplyPoint(Vector3.zero);

        // Rotation uses the z column as forward and the y column as up. Scale comes from the three
        // column lengths, which are never negative.
        transform.localRotation = Quaternion.LookRotation(matrix.GetColumn(2), matrix.GetColumn(1));
        
        transform.localScale =
            new Vector3(
                matrix.GetColumn(0).magnitude,
                matrix.GetColumn(1).magnitude,
                matrix.GetColumn(2).magnitude
            );
    }

    public static Vector3 InverseComponents(this Vector3 vector)
    {
        // A zero component divides to infinity under float rules.
        return new Vector3(1.0f / vector.x, 1.0f / vector.y, 1.0f / vector.z);
    }

    /********
     * 任意軸に対する２つのベクトルの角度差
     *
     * -180 <= answer <= 180
     ********/
    public static float SignedAngle(Vector3 from, Vector3 to, Vector3 axis)
    {
        // AとBの角度差
        float ab_degree = Vector3.Angle(from, to);

        // 軸とAとBの外積との内積（符号を求める）
        float sign = Mathf.Sign(Vector3.Dot(axis, Vector3.Cross(from, to)));

        // 軸正位置で見た角度が得られる
        return ab_degree * sign;
    }
}
