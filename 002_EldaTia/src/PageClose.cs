using System;

namespace EldaTia
{
    /// <summary>Sent with BasePopup.closeEvent; type is "close" when the popup closes.</summary>
    public class PageClose : EventArgs
    {
        public string type { get; set; }
    }
}
