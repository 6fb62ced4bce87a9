using System;
using System.Linq;
using System.Windows;

namespace zenvatra
{
    public partial class App : Application
    {
        // The autostart task (check_xml_create, xp_delete_task) starts the client with this argument.
        public const string autostart_arg = "/autostart";

        protected override void OnStartup(StartupEventArgs e)
        {
            IsThisStartup.isthisstartup_bool = e.Args.Contains(autostart_arg, StringComparer.OrdinalIgnoreCase);
            base.OnStartup(e);
            new MainWindow().Show();
        }
    }
}
