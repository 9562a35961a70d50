// Stand-in for LockManager, which pins the app as a kiosk: keeps whether it is pinned.
public static class LockManager
{
    public static bool isLocked { get; private set; }
    public static void LockButtonClicked() { isLocked = true; }
    public static void UnlockButtonClicked() { isLocked = false; }
}
