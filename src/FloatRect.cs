/*
 * Float counterpart of the fixed-point rectangle: half-open bounds, in-place IntersectWith and
 * UnionWith that return the rectangle itself, and & and | operators that build a new rectangle
 * with Mathf.Max and Mathf.Min. Equality compares the four floats exactly, so bounds reached by
 * different arithmetic can differ by rounding and compare unequal.
 */
using UnityEngine;

public class FloatRect
{
    public float MinX;
    public float MinY;
    public float MaxX;
    public float MaxY;

    public FloatRect() {}

    /// <summary>
    /// Only minX is required; FloatRect(5f) gives MinX = 5 with the other three bounds 0, which is
    /// empty under the bool conversion.
    /// </summary>
    public FloatRect(float minX, float minY = 0f, float maxX = 0f, float maxY = 0f)
    {
        MinX = minX;
        MinY = minY;
        MaxX = maxX;
        MaxY = maxY;
    }

    public FloatRect(FloatRect other)
    {
        CopyFrom(other);
    }

    public void CopyFrom(FloatRect other)
    {
        MinX = other.MinX; 
        MinY = other.MinY; 
        MaxX = other.MaxX; 
        MaxY = other.MaxY;
    }

    public void SetZero()
    {
        MinX = 
        MinY = 
        MaxX = 
        MaxY = 0;
    }

    /// <summary>
    /// A point on MaxX or MaxY is outside: with bounds (0, 0) to (1, 1), x = 1 fails.
    /// </summary>
    public bool Contains(float x, float y)
    {
        return (
               (x >= MinX) 
            && (x < MaxX) 
            && (y >= MinY) 
            && (y < MaxY));
    }

    /// <summary>
    /// Rectangles that miss each other end with MinX &gt; MaxX or MinY &gt; MaxY, so test the
    /// result with the bool conversion rather than Width or Height.
    /// </summary>
    public FloatRect IntersectWith(FloatRect other)
    {
        if (MinX < other.MinX)
            MinX = other.MinX;
        if (MaxX > other.MaxX)
            MaxX = other.MaxX;

        if (MinY < other.MinY)
            MinY = other.MinY;
        if (MaxY > other.MaxY)
            MaxY = other.MaxY;

        return (this);
    }

    public FloatRect UnionWith(FloatRect other)
    {
        if (MinX > other.MinX)
            MinX = other.MinX;
        if (MaxX < other.MaxX)
            MaxX = other.MaxX;

        if (MinY > other.MinY)
            MinY = other.MinY;
        if (MaxY < other.MaxY)
            MaxY = other.MaxY;

        return (this);
    }

    /// <summary>
    /// Same index order as the fixed-point rectangle: 0 MinX, 1 MinY, 2 MaxX, 3 MaxY.
    /// </summary>
    public float this[int index]
    {
        get
        {
            switch(index)
            {
            case 0:
                return (MinX);
            case 1:
                return (MinY);
            case 2:
                return (MaxX);
            case 3:
                return (MaxY);
            }
            throw (new System.InvalidOperationException("Index " + index + "for Rectangle is out of range"));
        }
        set
        {
            switch (index)
            {
            case 0:
                MinX = value;
                break;
            case 1:
                MinY = value;
                break;
            case 2:
                MaxX = value;
                break;
            case 3:
                MaxY = value;
                break;
            default:
                throw (new System.InvalidOperationException("Index " + index + "for Rectangle is out of range"));
            }
        }
    }

    /// <summary>
    /// True when the rectangle has an area: the intersection of rectangles that only touch is false.
    /// </summary>
    public static implicit operator bool(FloatRect rect)
    {
        if (rect.MinX < rect.MaxX && rect.MinY < rect.MaxY)
            return (true);
        return (false);
    }

    public float Width()
    {
        return (MaxX - MinX);
    }

    public float Height()
    {
        return (MaxY - MinY);
    }

    /// <summary>
    /// Adds the offsets to both edges of an axis, keeping Width and Height.
    /// </summary>
    public void Move(float x, float y)
    {
        MinX += x;
        MaxX += x;
        MinY += y;
        MaxY += y;
    }

    /// <summary>
    /// Takes the larger minimum and smaller maximum per axis: (0, 0)-(4, 4) &amp; (2, 2)-(6, 6)
    /// gives (2, 2)-(4, 4).
    /// </summary>
    public static FloatRect operator &(FloatRect first, FloatRect second)
    {
        FloatRect result = new FloatRect();

        result.MinX = Mathf.Max(first.MinX, second.MinX);
        result.MaxX = Mathf.Min(first.MaxX, second.MaxX);

        result.MinY = Mathf.Max(first.MinY, second.MinY);
        result.MaxY = Mathf.Min(first.MaxY, second.MaxY);

        return result;
    }

    /// <summary>
    /// Smaller minimum and larger maximum per axis; the operands are not modified.
    /// </summary>
    public static FloatRect operator |(FloatRect first, FloatRect second)
    {
        FloatRect result = new FloatRect();

        result.MinX = Mathf.Min(first.MinX, second.MinX);
        result.MaxX = Mathf.Max(first.MaxX, second.MaxX);

        result.MinY = Mathf.Min(first.MinY, second.MinY);
        result.MaxY = Mathf.Max(first.MaxY, second.MaxY);

        return result;
    }

    /// <summary>
    /// Fields are read directly, so neither operand may be null.
    /// </summary>
    public static bool operator==(FloatRect first, FloatRect second)
    {
        return (
                (first.MinX == second.MinX) 
            &&  (first.MaxX == second.MaxX) 
            &&  (first.MinY == second.MinY) 
            &&  (first.MaxY == second.MaxY));
    }

    public static bool operator!=(FloatRect first, FloatRect second)
    {
        return ((first == second) == false);
    }

    public override bool Equals(object obj)
    {
        FloatRect other = obj as FloatRect;
        if (object.ReferenceEquals(other, null))
        {
            return (false);
        }

        return this == other;
    }

    /// <summary>
    /// The hash comes from the fields that equality compares.
    /// </summary>
    public override int GetHashCode()
    {
        return System.HashCode.Combine(MinX, MinY, MaxX, MaxY);
    }
}
