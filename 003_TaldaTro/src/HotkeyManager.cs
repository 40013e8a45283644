namespace TaldaTro
{
    /// <summary>
    /// Global hotkeys of the add-in. None are registered, so there is nothing to release.
    /// </summary>
    public static class HotkeyManager
    {
        public static void Unregister()
        {
        }
    }
}
