/// <summary>
/// Counts references by hand, starting at zero; Release calls OnLastRelease once the count drops
/// from one to zero.
/// </summary>
public class RefCounted {
    public int RefCount;
    public RefCounted() {
    }
    public RefCounted AddRef() {
        RefCount++;
        return this;
    }
    public void Release() {
        // A Release with no matching AddRef fails this check.
        DebugAssert.Assert((RefCount > 0), string.Empty);
        if ((RefCount -= 1) == 0) {
            OnLastRelease();
        }
    }
    public virtual void OnLastRelease() {
    }
}
