using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace EldaTia
{
    /// <summary>
    /// The popup frame of the main window: a title bar with a close button over the content page.
    /// The window that shows it listens to closeEvent and openOtherPageEvent.
    /// </summary>
    public partial class BasePopup : UserControl
    {
        public event EventHandler closeEvent;
        public event EventHandler openOtherPageEvent;

        /// <summary>Data handed from page to page, e.g. the wizard's test item.</summary>
        public Dictionary<string, object> pageMetaData = new Dictionary<string, object>();

        public BasePopup(int width, int height)
        {
            InitializeComponent();
            Width = width;
            Height = height;
        }

        public void setTitle(string title)
        {
            titleText.Text = title;
        }

        public string getTitle()
        {
            return titleText.Text;
        }

        public void addContentPage(UIElement page)
        {
            contentGrid.Children.Add(page);
        }

        public void setContentText(string text)
        {
            contentText.Text = text;
            messagePanel.Visibility = Visibility.Visible;
        }

        public void setContentIcon(ImageSource icon)
        {
            contentIcon.Source = icon;
            messagePanel.Visibility = Visibility.Visible;
        }

        public void closeBtnClick(object sender, RoutedEventArgs e)
        {
            if (closeEvent != null)
            {
                closeEvent(this, new PageClose() { type = "close" });
            }
        }

        /// <summary>Asks the window to replace this popup with a new one holding page.</summary>
        public void openOtherPage(UserControl page, string title, int width, int height, Dictionary<string, object> metaData = null)
        {
            if (openOtherPageEvent != null)
            {
                openOtherPageEvent(this, new OpenOtherPage() { openPage = page, pageTitle = title, pageWidth = width, pageHeight = height, metaData = metaData });
            }
        }
    }
}
