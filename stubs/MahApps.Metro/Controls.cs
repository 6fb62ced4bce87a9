// Stand-in for the MahApps.Metro package, which the package registry here does not serve: only
// the members that the client uses. MetroWindow is a plain WPF window; ToggleSwitch is a toggle
// that raises IsCheckedChanged when it is checked or unchecked.
using System;
using System.Windows;
using System.Windows.Controls.Primitives;

namespace MahApps.Metro.Controls
{
    public class MetroWindow : Window
    {
    }

    public class ToggleSwitch : ToggleButton
    {
        public event EventHandler IsCheckedChanged;

        protected override void OnChecked(RoutedEventArgs e)
        {
            base.OnChecked(e);
            IsCheckedChanged?.Invoke(this, EventArgs.Empty);
        }

        protected override void OnUnchecked(RoutedEventArgs e)
        {
            base.OnUnchecked(e);
            IsCheckedChanged?.Invoke(this, EventArgs.Empty);
        }
    }
}
