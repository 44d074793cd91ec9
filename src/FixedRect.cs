/// <summary>
/// Axis-aligned rectangle with FixedPoint bounds, treated as half-open: the minimum edges belong to
/// it and the maximum edges do not. IntersectWith and UnionWith change this rectangle and return it
/// for chaining, while the &amp; and | operators build a new one and leave both operands alone. An
/// intersection of rectangles that don't overlap can end with a minimum past its maximum; the
/// implicit bool conversion is how callers test for that, and Width or Height then come out zero or
/// negative.
/// </summary>
public class FixedRect
{
    public FixedPoint MinX;
    public FixedPoint MinY;
    public FixedPoint MaxX;
    public FixedPoint MaxY;

    public FixedRect() { } 

    public FixedRect(FixedPoint minX, FixedPoint minY, FixedPoint maxX, FixedPoint maxY)
    {
        MinX = minX;
        MinY = minY;
        MaxX = maxX;
        MaxY = maxY;
    }

    public FixedRect(FixedRect other)
    {
        CopyFrom(other);
    }

    public void CopyFrom(FixedRect other)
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
        MaxY = (FixedPoint)0;
    }

    /// <summary>
    /// For a rectangle from (0, 0) to (10, 10), the point (0, 0) is inside and (10, 5) is not, so
    /// rectangles that share an edge never both contain a point on it.
    /// </summary>
    public bool Contains(FixedPoint x, FixedPoint y)
    {
        return (
               (x >= MinX)
            && (x < MaxX)
            && (y >= MinY)
            && (y < MaxY));
    }

    /// <summary>
    /// Clamps each bound to the other rectangle: [0, 5] on X intersected with [5, 10] leaves MinX =
    /// MaxX = 5, which the bool conversion reports as empty.
    /// </summary>
    public FixedRect IntersectWith(FixedRect other)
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

    /// <summary>
    /// Widens each bound to cover the other rectangle; the result is the bounding box, so it can
    /// include area that neither rectangle covers.
    /// </summary>
    public FixedRect UnionWith(FixedRect other)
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

    public FixedPoint this[int index]
    {
        // Index order is MinX, MinY, MaxX, MaxY; any other index throws.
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
    public static implicit operator bool(FixedRect rect)
    {
        if (rect.MinX < rect.MaxX && rect.MinY < rect.MaxY)
            return (true);
        return (false);
    }

    public FixedPoint Width()
    {
        return (MaxX - MinX);
    }

    public FixedPoint Height()
    {
        return (MaxY - MinY);
    }

    /// <summary>
    /// Shifts both edges of each axis, so width and height are unchanged.
    /// </summary>
    public void Move(FixedPoint x, FixedPoint y)
    {
        MinX += x;
        MaxX += x;
        MinY += y;
        MaxY += y;
    }

    /// <summary>
    /// Same result as a copy followed by IntersectWith, but neither operand is modified.
    /// </summary>
    public static FixedRect operator &(FixedRect first, FixedRect second)
    {
        FixedRect result = new FixedRect();

        if (first.MinX > second.MinX)
            result.MinX = first.MinX; 
        else
            result.MinX = second.MinX;

        if (first.MaxX < second.MaxX)
            result.MaxX = first.MaxX;
        else
            result.MaxX = second.MaxX;

        if (first.MinY > second.MinY)
            result.MinY = first.MinY;
        else
            result.MinY = second.MinY;

        if (first.MaxY < second.MaxY)
            result.MaxY = first.MaxY;
        else
            result.MaxY = second.MaxY;

        return (result);
    }

    public static FixedRect operator |(FixedRect first, FixedRect second)
    {
        FixedRect result = new FixedRect();

        if (first.MinX < second.MinX)
            result.MinX = first.MinX;
        else
            result.MinX = second.MinX;

        if (first.MaxX > second.MaxX)
            result.MaxX = first.MaxX;
        else
            result.MaxX = second.MaxX;

        if (first.MinY < second.MinY)
            result.MinY = first.MinY;
        else
            result.MinY = second.MinY;

        if (first.MaxY > second.MaxY)
            result.MaxY = first.MaxY;
        else
            result.MaxY = second.MaxY;

        return (result);
    }

    /// <summary>
    /// Both operands are dereferenced, so neither may be null; Equals screens null with
    /// ReferenceEquals first, which does not go through this operator.
    /// </summary>
    public static bool operator==(FixedRect first, FixedRect second)
    {
        return (
                (first.MinX == second.MinX) 
            &&  (first.MaxX == second.MaxX) 
            &&  (first.MinY == second.MinY) 
            &&  (first.MaxY == second.MaxY));
    }

    public static bool operator!=(FixedRect first, FixedRect second)
    {
        return ((first == second) == false);
    }

    public override bool Equals(object obj)
    {
        FixedRect other = obj as FixedRect;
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
