/// <summary>
/// Index into CMenu.ItemSlots: the focused item, the item being processed, the item under the pointer, the
/// DefaultBack item, the target of a directional search, and the item to focus at the next redraw.
/// </summary>
public enum ItemSlot
{
	None = -1,
	Current = 0,
	Any = 1,
	Pointer = 2,
	Back = 3,
	Search = 4,
	Refresh = 5,
}
