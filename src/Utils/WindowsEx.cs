using System.Windows;
using System.Windows.Input;

namespace BelsaRen.Utils
{
    public static class WindowsEx
    {
        /// <summary>
        /// Makes the element act as the window's caption: dragging it moves the window. The
        /// window's own title bar and close button stay.
        /// </summary>
        public static void SetCaption(Window window, FrameworkElement caption)
        {
            caption.MouseLeftButtonDown += (sender, e) =>
            {
                if (e.ButtonState == MouseButtonState.Pressed)
                {
                    window.DragMove();
                }
            };
        }
    }
}
