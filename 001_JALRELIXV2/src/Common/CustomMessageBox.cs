/*
 * Two helpers that show a dialog on the application's UI thread through Dispatcher.Invoke. They
 * can therefore be called from any thread, and they block the caller until the dialog closes.
 */
using System.Windows;
using System.Windows.Controls;

namespace JALRELIX.V2.Common
{
    /// <summary>
    /// 自定义消息框
    /// </summary>
    public static class CustomMessageBox
    {
        /// <summary>
        /// 无按钮的提示窗口，由标题栏关闭
        /// </summary>
        public static void ShowNoButton(string message, string title, MessageBoxImage image)
        {
            // A plain modal window holds the wrapped message and is centred on screen. ShowDialog
            // returns only once the user closes it from the title bar.
            Application.Current.Dispatcher.Invoke(() => new Window
            {
                Title = title,
                Content = new TextBlock { Text = message, Margin = new Thickness(24), MaxWidth = 420, TextWrapping = TextWrapping.Wrap },
                SizeToContent = SizeToContent.WidthAndHeight,
                ResizeMode = ResizeMode.NoResize,
                WindowStartupLocation = WindowStartupLocation.CenterScreen
            }.ShowDialog());
        }

        /// <summary>
        /// 带确定按钮的消息框
        /// </summary>
        public static MessageBoxResult ShowOK(string message, string title, MessageBoxImage image)
        {
            return Application.Current.Dispatcher.Invoke(() => MessageBox.Show(message, title, MessageBoxButton.OK, image));
        }
    }
}
