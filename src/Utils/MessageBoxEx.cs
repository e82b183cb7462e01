using System.Windows;

namespace BelsaRen.Utils
{
    /// <summary>
    /// Message boxes shown on the owner's Dispatcher, so any thread may call them.
    /// </summary>
    public static class MessageBoxEx
    {
        public static void Alert(Window owner, string text, string caption, MessageBoxImage icon, bool ownedByWindow)
        {
            Show(owner, text, caption, MessageBoxButton.OK, icon, ownedByWindow);
        }

        public static MessageBoxResult Confirm(Window owner, string text, string caption, MessageBoxImage icon, bool ownedByWindow)
        {
            return Show(owner, text, caption, MessageBoxButton.YesNo, icon, ownedByWindow);
        }

        private static MessageBoxResult Show(Window owner, string text, string caption, MessageBoxButton buttons,
            MessageBoxImage icon, bool ownedByWindow)
        {
            return owner.Dispatcher.Invoke(() => ownedByWindow
                ? MessageBox.Show(owner, text, caption, buttons, icon)
                : MessageBox.Show(text, caption, buttons, icon));
        }
    }
}
