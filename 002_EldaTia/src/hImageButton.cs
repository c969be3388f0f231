using System;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;

namespace EldaTia
{
    /// <summary>A clickable image: the QQ picture of the bind button on the account page.</summary>
    public class hImageButton : Image
    {
        public hImageButton()
        {
            Source = new BitmapImage(new Uri("pack://application:,,,/GamingWizard;component/image/qq_bind.png"));
            Width = 24;
            Height = 24;
            Cursor = Cursors.Hand;
        }
    }
}
