namespace EldaTia
{
    /// <summary>
    /// The driver list shared by the main window and the driver page, and whether the driver popup
    /// is closed (a running download then cancels itself).
    /// </summary>
    public static class myDriverLists
    {
        public static Library.Driver List;
        public static bool IsPopupClosed = true;
    }
}
