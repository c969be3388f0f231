// Stand-in for the borderless window library: a plain window without the system frame. The window
// built on it brings its own title bar (PART_TITLEBAR), which drags it, and its own hide and close
// buttons.
using System.Windows;

namespace MoWindowsCommonLib
{
    public class MoWindow : Window
    {
        public MoWindow()
        {
            WindowStyle = WindowStyle.None;
            ResizeMode = ResizeMode.NoResize;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            Width = 900;
            Height = 720;
        }
    }
}
