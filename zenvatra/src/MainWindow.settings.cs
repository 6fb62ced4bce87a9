/*
 * Keeps the client's settings under one registry path in two hives: per-user choices (autostart,
 * autoconnect, proxy, OpenVPN protocol) under the current user, and the non-VPN blocking switch
 * and interface under the local machine, where the blocking service also reads them.
 * load_nastroiki fills fields and controls from both keys. The change handlers write the values
 * back and then act on them: they register or remove a logon task through schtasks.exe, or stop
 * and restart the blocking service on a worker thread. Each step has its own try/catch that only
 * traces a numbered error, so one failing step does not stop the next.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Security;
using System.ServiceProcess;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using MahApps.Metro.Controls;
using Microsoft.Win32;

namespace zenvatra
{
    /// <summary>
    /// Settings tab of MainWindow: saved settings, autostart task and non-VPN blocking, which the
    /// JalviZa service (Service/) carries out.
    /// </summary>
    public partial class MainWindow : MetroWindow
    {
        /// <summary>
        /// The same path is used under both hives; writing it under LocalMachine needs
        /// administrative rights, or the write fails and is only traced.
        /// </summary>
        public const string config_key = @"SOFTWARE\EvtaNor Connector\Config";
        public const string block_service_name = "JalviZaService";
        /// <summary>
        /// Also the Task Scheduler task name, so create and delete address the same single task.
        /// </summary>
        public const string autostart_task_name = "EvtaNor Connector";

        /// <summary>Saved autoconnect choice: "random", "" (none) or "&lt;mode&gt;:&lt;index&gt;|&lt;server name&gt;".</summary>
        public string autoconnect_conf = "";

        //--------------------------------------------------------------------- load and save
        /// <summary>Reads the saved settings into the fields and controls (called by the constructor).</summary>
        public void load_nastroiki()
        {
            try
            {
                // OpenSubKey returns null when nothing was saved yet; the fields then keep their
                // current values and the controls below are still set from them.
                RegistryKey reg = Registry.CurrentUser.OpenSubKey(config_key);
                if (reg != null)
                {
                    // A missing value reads as null, which is unequal to "true", so the box stays
                    // unchecked.
                    main_settings_autostart_checkbox.IsChecked = (string)reg.GetValue("autostart") == "true";
                    autoconnect_conf = (string)reg.GetValue("autoconnect", "");
                    proxy_conf = (string)reg.GetValue("proxy", "");
                    my_proxy_host = (string)reg.GetValue("proxy_host", "");
                    my_proxy_port = (string)reg.GetValue("proxy_port", "");
                    // Anything but "tcp", including no value, means UDP.
                    openvpn_use_tcp_protocol = (string)reg.GetValue("openvpn_protocol") == "tcp";
                    reg.Close();
                }
                // Only "socks" and "http" count as a proxy; the combo order is 0 none, 1 socks, 2
                // http, so "http" selects index 2.
                is_proxy = proxy_conf == "socks" || proxy_conf == "http";
                main_settings_proxy_combobox.SelectedIndex = proxy_conf == "socks" ? 1 : proxy_conf == "http" ? 2 : 0;
                main_settings_proxy_host_textbox.Text = my_proxy_host;
                main_settings_proxy_port_textbox.Text = my_proxy_port;
                openvpn_protocol_changer.IsChecked = openvpn_use_tcp_protocol;
            }
            catch
            {
                Trace.WriteLine("ERROR: 1 (load_nastroiki)");
            }

            // A separate try, so a failure on the user key still lets the machine-wide blocking
            // settings load.
            try
            {
                RegistryKey reg = Registry.LocalMachine.OpenSubKey(config_key);
                if (reg != null)
                {
                    non_vpn_block_use = (string)reg.GetValue("isservice_block") == "1";
                    non_vpn_block_interface = (string)reg.GetValue("non_block_in", "");
                    reg.Close();
                }
                nonvpn_block_changer.IsChecked = non_vpn_block_use;
            }
            catch
            {
                Trace.WriteLine("ERROR: 2 (load_nastroiki)");
            }
        }

        /// <summary>
        /// Rebuilds the autoconnect and proxy values from the controls and saves them under the
        /// user key, then makes the logon task match the autostart box.
        /// </summary>
        public void save_nastroiki_change(object sender, EventArgs e)
        {
            bool autostart = main_settings_autostart_checkbox.IsChecked == true;
            try
            {
                // A server entry's Tag is an int index; other entries carry a string tag, and no
                // selection counts as "".
                object choice = main_settings_autoconnect_combobox.SelectedItem == null ? "" : ((ComboBoxItem)main_settings_autoconnect_combobox.SelectedItem).Tag;
                if (choice is int)
                {
                    // With TCP and Tag 3 this gives "5:3|" followed by all_text_servers_name[3];
                    // with UDP the prefix is "0".
                    autoconnect_conf = (openvpn_use_tcp_protocol ? "5" : "0") + ":" + choice + "|" + all_text_servers_name[(int)choice];
                }
                else
                {
                    autoconnect_conf = (string)choice;
                }
                proxy_conf = (string)((ComboBoxItem)main_settings_proxy_combobox.SelectedItem).Tag;
                my_proxy_host = main_settings_proxy_host_textbox.Text.Trim();
                my_proxy_port = main_settings_proxy_port_textbox.Text.Trim();
                // Any non-empty tag turns the proxy on here, while load_nastroiki accepts only
                // "socks" or "http".
                is_proxy = proxy_conf != "";

                // CreateSubKey opens the key or creates it, so the first save also works.
                RegistryKey reg = Registry.CurrentUser.CreateSubKey(config_key);
                reg.SetValue("autostart", autostart ? "true" : "false");
                reg.SetValue("autoconnect", autoconnect_conf);
                reg.SetValue("proxy", proxy_conf);
                reg.SetValue("proxy_host", my_proxy_host);
                reg.SetValue("proxy_port", my_proxy_port);
                reg.Close();
            }
            catch
            {
                Trace.WriteLine("ERROR: 1 (save_nastroiki_change)");
            }

            // Runs even when the registry save failed; autostart was read before both blocks for
            // that reason.
            try
            {
                if (autostart)
                {
                    create_autostart_task();
                }
                else if (check_xml_create())
                {
                    delete_all_task_xml();
                }
                else
                {
                    xp_delete_task();
                }
            }
            catch
            {
                Trace.WriteLine("ERROR: 2 (save_nastroiki_change)");
            }
        }

        public void openvpn_protocol_change_fu(object sender, EventArgs e)
        {
            // Saved on its own rather than in save_nastroiki_change, which only reads this flag to
            // build the autoconnect mode prefix.
            openvpn_use_tcp_protocol = openvpn_protocol_changer.IsChecked == true;
            try
            {
                RegistryKey reg = Registry.CurrentUser.CreateSubKey(config_key);
                reg.SetValue("openvpn_protocol", openvpn_use_tcp_protocol ? "tcp" : "udp");
                reg.Close();
            }
            catch
            {
                Trace.WriteLine("ERROR: 1 (openvpn_protocol_change_fu)");
            }
        }

        public void open_log_file_fu(object sender, EventArgs e)
        {
            try
            {
                // Process.Start with a file path opens it in the program associated with .txt; a
                // missing file throws and is only traced.
                Process.Start(AppDomain.CurrentDomain.BaseDirectory + "/bin/log.txt");
            }
            catch
            {
                Trace.WriteLine("ERROR: 1 (open_log_file_fu)");
            }
        }

        //--------------------------------------------------------------------- non-VPN blocking
        /// <summary>
        /// Writes the service's switch isservice_block and restarts JalviZaService so that its
        /// OnStart reads it, or stops it (its OnStop restores the default route).
        /// </summary>
        public void nonvpn_block_change_fu(object sender, EventArgs e)
        {
            non_vpn_block_use = nonvpn_block_changer.IsChecked == true;
            // A local copy, so the worker thread uses the value from this click.
            bool block = non_vpn_block_use;
            try
            {
                // Written before the thread starts, so a restarted service sees the new switch.
                RegistryKey reg = Registry.LocalMachine.CreateSubKey(config_key);
                reg.SetValue("isservice_block", block ? "1" : "0");
                reg.Close();
            }
            catch
            {
                Trace.WriteLine("ERROR: 1 (nonvpn_block_change_fu)");
            }

            // Stopping can wait up to 30 seconds, so it runs off the UI thread.
            new Thread(() =>
            {
                try
                {
                    ServiceController service = new ServiceController(block_service_name);
                    // A running or pending service is stopped first so a restart rereads the
                    // switch; if it does not reach Stopped within 30 seconds, WaitForStatus throws
                    // and Start is skipped.
                    if (service.Status != ServiceControllerStatus.Stopped)
                    {
                        service.Stop();
                        service.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(30));
                    }
                    if (block)
                    {
                        service.Start();
                    }
                }
                catch
                {
                    Trace.WriteLine("ERROR: 2 (nonvpn_block_change_fu)");
                }
            }).Start();

            // When turning off, the timer is stopped and blocking is undone at once, without
            // waiting for the service thread.
            if (!block)
            {
                non_vpnblock_checker.Stop();
                un_block_non_vpn();
            }
        }

        /// <summary>Opens Window1, which saves non_block_in and non_block_ips, then rereads non_block_in.</summary>
        public void non_vpn_set_network_inerface_windows_open(object sender, RoutedEventArgs e)
        {
            try
            {
                Window1 setup = new Window1();
                setup.Owner = this;
                // ShowDialog blocks until Window1 closes, so the read below sees what it saved; if
                // the key is absent, reg is null and the throw is only traced.
                setup.ShowDialog();
                RegistryKey reg = Registry.LocalMachine.OpenSubKey(config_key);
                non_vpn_block_interface = (string)reg.GetValue("non_block_in", "");
                reg.Close();
            }
            catch
            {
                Trace.WriteLine("ERROR: 1 (non_vpn_set_network_inerface_windows_open)");
            }
        }

        /// <summary>Keeps only the VPN server reachable outside the tunnel while connecting or connected.</summary>
        public void non_vpnblock_checker_Tick(object sender, EventArgs e)
        {
            // Each tick starts a new thread, so a run longer than the timer interval can overlap
            // the next one.
            new Thread(block_non_vpn_traffic).Start();
        }

        //--------------------------------------------------------------------- autostart task
        /// <summary>True where Task Scheduler takes XML tasks (Windows Vista and later).</summary>
        public bool check_xml_create()
        {
            // For example, Windows 7 reports 6.1 and takes the XML path, while XP reports 5.1.
            return Environment.OSVersion.Version.Major >= 6;
        }

        private static string autostart_task_xml
        {
            // Stored beside the executable, so the user needs write access there; the file is kept
            // after creation and removed only by delete_all_task_xml.
            get { return AppDomain.CurrentDomain.BaseDirectory + "autostart_task.xml"; }
        }

        private static void run_schtasks(string arguments)
        {
            // UseShellExecute must be false for CreateNoWindow to hide the console, and
            // WaitForExit makes calls finish in order, so a delete completes before a create; the
            // exit code is not checked.
            ProcessStartInfo StartInfo = new ProcessStartInfo("schtasks.exe", arguments);
            StartInfo.UseShellExecute = false;
            StartInfo.CreateNoWindow = true;
            Process.Start(StartInfo).WaitForExit();
        }

        /// <summary>One task that starts the client with /autostart at logon, with the highest run level.</summary>
        public void create_autostart_task()
        {
            string exe = Assembly.GetExecutingAssembly().Location;
            if (check_xml_create())
            {
                // SecurityElement.Escape keeps XML-special characters in the path valid, e.g. a
                // folder named "A&B" becomes "A&amp;B"; PT0S removes the run-time limit and the
                // battery settings let the task start on battery.
                string xml = "<?xml version=\"1.0\" encoding=\"UTF-16\"?>\r\n"
                    + "<Task version=\"1.2\" xmlns=\"http://schemas.microsoft.com/windows/2004/02/mit/task\">\r\n"
                    + "  <Triggers><LogonTrigger><Enabled>true</Enabled></LogonTrigger></Triggers>\r\n"
                    + "  <Principals><Principal id=\"Author\"><LogonType>InteractiveToken</LogonType><RunLevel>HighestAvailable</RunLevel></Principal></Principals>\r\n"
                    + "  <Settings><DisallowStartIfOnBatteries>false</DisallowStartIfOnBatteries><StopIfGoingOnBatteries>false</StopIfGoingOnBatteries><ExecutionTimeLimit>PT0S</ExecutionTimeLimit></Settings>\r\n"
                    + "  <Actions Context=\"Author\"><Exec><Command>" + SecurityElement.Escape(exe) + "</Command><Arguments>" + App.autostart_arg + "</Arguments></Exec></Actions>\r\n"
                    + "</Task>\r\n";
                // Encoding.Unicode writes UTF-16 with a byte order mark, matching the declared
                // encoding.
                File.WriteAllText(autostart_task_xml, xml, Encoding.Unicode);
                // /f replaces an existing task of the same name, so repeated saves keep one task.
                run_schtasks("/create /tn \"" + autostart_task_name + "\" /xml \"" + autostart_task_xml + "\" /f");
            }
            else
            {
                // The task is deleted first, and the escaped \" quotes let schtasks receive a
                // quoted exe path that may contain spaces; /it runs the task only in that user's
                // interactive session.
                xp_delete_task();
                run_schtasks("/create /tn \"" + autostart_task_name + "\" /tr \"\\\"" + exe + "\\\" " + App.autostart_arg + "\" /sc onlogon /ru \"" + Environment.UserDomainName + "\\" + Environment.UserName + "\" /it");
            }
        }

        /// <summary>Deletes the autostart task and the XML file it was made from.</summary>
        public void delete_all_task_xml()
        {
            xp_delete_task();
            // File.Delete does not treat a missing file as an error, so this also works after a
            // task made without XML.
            File.Delete(autostart_task_xml);
        }

        public void xp_delete_task()
        {
            // /f skips the confirmation prompt; deleting a task that does not exist only makes
            // schtasks fail, which goes unchecked.
            run_schtasks("/delete /tn \"" + autostart_task_name + "\" /f");
        }
    }
}
