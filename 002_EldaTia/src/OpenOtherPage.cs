/*
 * Carries what the window needs to build the replacement popup: the page, its title and size, and
 * optional data that is null when the sender gives none.
 */
using System;
using System.Collections.Generic;
using System.Windows.Controls;

namespace EldaTia
{
    /// <summary>Sent with BasePopup.openOtherPageEvent: the popup that replaces the sender.</summary>
    public class OpenOtherPage : EventArgs
    {
        public UserControl openPage { get; set; }
        public string pageTitle { get; set; }
        public int pageWidth { get; set; }
        public int pageHeight { get; set; }
        public Dictionary<string, object> metaData { get; set; }
    }
}
