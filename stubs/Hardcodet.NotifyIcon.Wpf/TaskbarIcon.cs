// Stand-in for the Hardcodet.NotifyIcon.Wpf package, which the package registry here does not
// serve. The tray belongs to Windows' shell, a host these machines lack: this icon shows nothing,
// nothing clicks it, and a balloon tip only goes to the trace.
using System;
using System.Diagnostics;
using System.Windows;

namespace Hardcodet.Wpf.TaskbarNotification
{
    public enum BalloonIcon
    {
        Info
    }

    public class TaskbarIcon : FrameworkElement, IDisposable
    {
        public string ToolTipText { get; set; }

#pragma warning disable 67 // raised by the shell's tray, which is not here
        public event RoutedEventHandler TrayLeftMouseUp;
#pragma warning restore 67

        public void ShowBalloonTip(string title, string message, BalloonIcon symbol)
        {
            Trace.WriteLine("BALLOON " + symbol + ": " + title + ": " + message);
        }

        public void Dispose()
        {
        }
    }
}
