public partial class MenuManager {
    public bool ExecuteAction(MenuItem item, ref int index, int step, ref bool result, ref int sound, MenuItem context) {
        return false;
    }
}
