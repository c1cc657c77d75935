// Stand-in for WPF's System.Windows.MessageBox (not in Mono): it writes the icon, the caption and the
// text to the console instead of showing a window. Only what Velnodex names; the enum values are WPF's.

namespace System.Windows
{
    public enum MessageBoxButton
    {
        OK = 0
    }

    public enum MessageBoxImage
    {
        Error = 16,
        Warning = 48
    }

    public enum MessageBoxResult
    {
        OK = 1
    }

    public static class MessageBox
    {
        public static MessageBoxResult Show(string messageBoxText, string caption, MessageBoxButton button, MessageBoxImage icon)
        {
            Console.WriteLine("[{0}] {1}: {2}", icon, caption, messageBoxText);
            return MessageBoxResult.OK;
        }
    }
}
