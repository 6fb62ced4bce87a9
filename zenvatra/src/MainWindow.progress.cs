/*
 * Tracks a VPN connection as it comes up in the main window. OpenVPN output lines are read one at
 * a time to move the progress bar, add routes through the gateway the server pushes, repair config
 * files or TAP drivers, and reconnect after known failures. PPTP connections are dialed through
 * DotRas and reach the same success step. The file also lays out the connection screen for single,
 * double and quadruple server chains, and starts login on a worker thread. Handlers run off the UI
 * thread, so every control change goes through Dispatcher.Invoke. The steps share state through
 * fields such as vpn_reconnect_bool, openvpn_conf_connect_sender_for_reconnect,
 * server_name_to_connect_new, the block_curr_* addresses, dialer and pptp_watcher.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using MahApps.Metro.Controls;
using DotRas;

using System.Net;           // network credentials
using System.Threading;     // pptp threading
using System.IO;            // file work
using System.Collections;   // collections work
using System.Collections.Specialized;   // collections work
using System.Diagnostics;   // trace.debug;  procces.start
using System.Security.Cryptography.X509Certificates;    // SSL pre connect verif

using System.Net.Mail;      // SMTP client
using System.Net.NetworkInformation;    // ping, network adapters check

using Hardcodet.Wpf.TaskbarNotification;    // taskbar /hidding app & popup tool

using ICSharpCode.SharpZipLib.Zip;      // unzip files

using System.ServiceProcess;        // blocker service disable

namespace zenvatra
{
    /// <summary>
    /// Логика взаимодействия для MainWindow.xaml
    /// </summary>
    public partial class MainWindow : MetroWindow
    {
        /// <summary>
        /// Receives each stdout line of the OpenVPN process and reacts to it. The checks form one
        /// if/else chain, so only the first phrase found in a line is acted on. For example, a push
        /// reply that holds both ",route-gateway" and ",ifconfig" is handled only by the
        /// route-gateway branch. Progress steps are 20, 40, 60, 80 and 100, set as the matching
        /// phrases arrive. The failure branches share one pattern: set the reconnect flag, call
        /// disconnect_vpn, pause, then call try_to_connect with the stored sender.
        /// </summary>
        private void Process_OutputDataReceived(object sender, DataReceivedEventArgs e)  // for openvpn_log_writer
        {
            // Any exception raised while parsing, such as a Substring on a missing delimiter, ends
            // up in the outer catch. The line is logged as ERROR 4 and otherwise dropped.
            try
            {
                string str = e.Data;
                bool route_gateway_exist = false;
                if (!String.IsNullOrEmpty(str))
                {
                    // Every non-empty line is written to the log before any parsing, so the log
                    // also holds lines that later make the handler throw.
                    openvpn_log_writer.WriteLine(str);  // writer to a log

                    // The first step of the connection moves the progress bar from the 5 set by
                    // connect_form up to 20.
                    if (str.IndexOf("link remote") >= 0)
                    {
                        // progrescan.....
                        connect_main_progressbar.Dispatcher.Invoke(new Action(() => {
                            // The handler runs on a worker thread, so the progress bar is changed
                            // through its Dispatcher.
                            connect_main_progressbar.Value = 20;
                        }));
                    }
                    else if (str.IndexOf("Error opening configuration file") >= 0)
                    {
                        // BAD CONFIG DETECTED
                        // TELL ME TO DOWNLOAD CONFIGS
                        foreach (string need_file in all_conf_files)
                        {
                            try
                            {
                                // Each config file is deleted in its own try, so one file that
                                // cannot be removed is logged and the loop goes on with the rest.
                                // File.Delete does not throw for a file that is already gone.
                                File.Delete(System.AppDomain.CurrentDomain.BaseDirectory + "/config/" + need_file);
                            }
                            catch
                            {
                                Trace.WriteLine("ERROR: 1 (check_config_files)");
                            }
                        }
                        // Fresh config files are fetched before the reconnect, so the next attempt
                        // reads new files rather than the ones that just failed to open.
                        download_config_files();
                        EventArgs oep = new EventArgs();
                        // The flag is set before disconnect_vpn is called, so it is already true
                        // while the disconnect runs.
                        vpn_reconnect_bool = true;

                        disconnect_vpn(sender, oep);
                        // This blocks the thread delivering OpenVPN output for five seconds before
                        // the new attempt, the longest pause of all the reconnect branches.
                        Thread.Sleep(5000);
                        connector_cancel_btn.Dispatcher.Invoke(new Action(() => {
                            connector_cancel_btn.IsEnabled = true;
                        }));
                        // The reconnect reuses the sender stored from the last connect, so the
                        // same server button and config are tried again.
                        try_to_connect(openvpn_conf_connect_sender_for_reconnect, oep);
                    }
                    else if (str.IndexOf(",route-gateway") >= 0)
                    {
                        // route gateway
                        route_gateway_exist = true;
                        string gateway_cutter = str.Substring(str.IndexOf(",route-gateway ") + 15);
                        block_curr_gateway_ip = gateway_cutter.Substring(0, gateway_cutter.IndexOf(","));
                        // In this branch the local IP field gets the same value as the gateway.
                        // The ifconfig branch gives the two fields different values.
                        block_curr_local_ip = block_curr_gateway_ip;

                        Thread.Sleep(1000);
                        IPAddress gateway_check;
                        // A value that does not parse as an IP address skips both route runs, so
                        // nothing is sent to the route command.
                        if (IPAddress.TryParse(block_curr_gateway_ip, out gateway_check))
                        {
                            Process procces_add_route = new Process();
                            ProcessStartInfo Cmd_add_route = new ProcessStartInfo();
                            Cmd_add_route.RedirectStandardInput = true;
                            Cmd_add_route.RedirectStandardOutput = true;
                            Cmd_add_route.UseShellExecute = false;
                            Cmd_add_route.FileName = "cmd.exe";
                            procces_add_route.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                            procces_add_route.StartInfo = Cmd_add_route;
                            procces_add_route.StartInfo.CreateNoWindow = true;
                            procces_add_route.StartInfo.Arguments = "/C route add 0.0.0.0 mask 128.0.0.0 " + block_curr_gateway_ip + " && route add 128.0.0.0 mask 128.0.0.0 " + block_curr_gateway_ip;
                            procces_add_route.StartInfo.Verb = "runas";
                            // Start returns at once. Dispose only releases this object's handle
                            // and does not stop the cmd.exe process.
                            procces_add_route.Start();
                            procces_add_route.Dispose();

                            // пример блокировщика всякий левых ип
                            Thread thread_route_one = new Thread(() => exec_few_sec_route("/C route add 0.0.0.0 mask 128.0.0.0 " + block_curr_gateway_ip + " && route add 128.0.0.0 mask 128.0.0.0 " + block_curr_gateway_ip));
                            // The same two route commands run again five seconds later on their
                            // own thread, so this handler does not wait through that delay.
                            thread_route_one.Start();
                        }
                    }
                    else if (str.IndexOf(",ifconfig") >= 0)
                    {
                        // ifconfig and route add
                        if (route_gateway_exist == false)
                        {

                            string ifconfig_cutter = str.Substring(str.IndexOf(",ifconfig ") + 10);
                            block_curr_local_ip = ifconfig_cutter.Substring(0, ifconfig_cutter.IndexOf(" "));
                            string str_cutter = ifconfig_cutter.Substring(ifconfig_cutter.IndexOf(" ") + 1);
                            if (str_cutter.IndexOf(",") >= 0)
                            {
                                block_curr_gateway_ip = str_cutter.Substring(0, str_cutter.IndexOf(","));
                            }
                            else
                            {
                                block_curr_gateway_ip = str_cutter.Substring(0, str_cutter.IndexOf("'"));
                            }

                            // This branch waits two seconds before adding routes, one second
                            // longer than the route-gateway branch.
                            Thread.Sleep(2000);
                            IPAddress gateway_check;
                            if (IPAddress.TryParse(block_curr_gateway_ip, out gateway_check))
                            {
                                Process procces_add_route = new Process();
                                ProcessStartInfo Cmd_add_route = new ProcessStartInfo();
                                Cmd_add_route.RedirectStandardInput = true;
                                Cmd_add_route.RedirectStandardOutput = true;
                                Cmd_add_route.UseShellExecute = false;
                                Cmd_add_route.FileName = "cmd.exe";
                                procces_add_route.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                                procces_add_route.StartInfo = Cmd_add_route;
                                procces_add_route.StartInfo.CreateNoWindow = true;
                                procces_add_route.StartInfo.Arguments = "/C route add 0.0.0.0 mask 128.0.0.0 " + block_curr_gateway_ip + " && route add 128.0.0.0 mask 128.0.0.0 " + block_curr_gateway_ip;
                                procces_add_route.StartInfo.Verb = "runas";
                                procces_add_route.Start();
                                procces_add_route.Dispose();

                                // пример блокировщика всякий левых ип
                                Thread thread_route_two = new Thread(() => exec_few_sec_route("/C route add 0.0.0.0 mask 128.0.0.0 " + block_curr_gateway_ip + " && route add 128.0.0.0 mask 128.0.0.0 " + block_curr_gateway_ip));
                                thread_route_two.Start();
                            }
                        }
                    }
                    else
                    {

                        // Either message means OpenVPN found no TAP adapter it could use. The
                        // handler installs drivers and then reconnects.
                        if (str.IndexOf("There are no TAP-Windows adapters") >= 0 || str.IndexOf("adapters on this system are currently in use") >= 0)
                        {
                            // DRIVERS INSTALL
                            connector_cancel_btn.Dispatcher.Invoke(new Action(() =>
                            {
                                // Cancel is disabled while the installer and the reconnect run,
                                // and it is turned back on in both the success path and the catch.
                                connector_cancel_btn.IsEnabled = false;
                            }));
                            try
                            {

                                // CHECKING TAP ADAPTER AND DOWNLOAD TAP DRIVERS IF NESSESARY
                                ProcessStartInfo installfile = new ProcessStartInfo(System.AppDomain.CurrentDomain.BaseDirectory + "/bin/tap_install.exe");
                                installfile.UseShellExecute = false;
                                installfile.RedirectStandardInput = true;
                                installfile.RedirectStandardOutput = true;
                                Process procins = new Process();
                                procins.StartInfo = installfile;
                                // The installer is started with the bin folder as its working
                                // directory, so any paths it uses relative to that folder resolve
                                // there.
                                procins.StartInfo.WorkingDirectory = System.AppDomain.CurrentDomain.BaseDirectory + "\\bin";
                                procins.StartInfo.Verb = "runas";
                                procins.Start();
                                // WaitForExit blocks this handler until the installer ends, so the
                                // reconnect only starts once the drivers are in place. If the file
                                // is missing, Start throws and the catch only re-enables cancel,
                                // with no reconnect.
                                procins.WaitForExit();

                                // RECONNECTING TO A SERVER WITH NEW TAP ADAPTERS
                                EventArgs oep = new EventArgs();
                                // This follows the same reconnect sequence as the other failure
                                // branches, with a one-second pause.
                                vpn_reconnect_bool = true;
                                disconnect_vpn(sender, oep);
                                Thread.Sleep(1000);
                                connector_cancel_btn.Dispatcher.Invoke(new Action(() =>
                                {
                                    connector_cancel_btn.IsEnabled = true;
                                }));
                                try_to_connect(openvpn_conf_connect_sender_for_reconnect, oep);
                            }
                            catch
                            {
                                connector_cancel_btn.Dispatcher.Invoke(new Action(() =>
                                {
                                    connector_cancel_btn.IsEnabled = true;
                                }));
                            }
                        }
                        else if (str.IndexOf("exit") >= 0)
                        {
                        }
                        else if (str.IndexOf("Cannot resolve host") >= 0)
                        {
                            // A host name that does not resolve leads to a plain reconnect of the
                            // same config. Cancel stays disabled through the disconnect and the
                            // pause.
                            connector_cancel_btn.Dispatcher.Invoke(new Action(() =>
                            {
                                connector_cancel_btn.IsEnabled = false;
                            }));
                            try
                            {
                                EventArgs oep = new EventArgs();
                                vpn_reconnect_bool = true;

                                // Whatever disconnect_vpn throws skips the reconnect. The catch
                                // below then re-enables cancel so the user is not left without it.
                                disconnect_vpn(sender, oep);
                                Thread.Sleep(1000);
                                connector_cancel_btn.Dispatcher.Invoke(new Action(() =>
                                {
                                    connector_cancel_btn.IsEnabled = true;
                                }));
                                try_to_connect(openvpn_conf_connect_sender_for_reconnect, oep);
                            }
                            catch
                            {
                                connector_cancel_btn.Dispatcher.Invoke(new Action(() =>
                                {
                                    connector_cancel_btn.IsEnabled = true;
                                }));
                            }
                        }
                        else if (str.IndexOf("due to fatal err") >= 0 || str.IndexOf("tls_process: killed") >= 0)
                        {
                            // A fatal OpenVPN error or a killed TLS session leads to a reconnect
                            // after a three-second pause.
                            connector_cancel_btn.Dispatcher.Invoke(new Action(() =>
                            {
                                connector_cancel_btn.IsEnabled = false;
                            }));
                            try
                            {
                                EventArgs oep = new EventArgs();
                                vpn_reconnect_bool = true;

                                disconnect_vpn(sender, oep);
                                Thread.Sleep(3000);
                                connector_cancel_btn.Dispatcher.Invoke(new Action(() =>
                                {
                                    connector_cancel_btn.IsEnabled = true;
                                }));
                                try_to_connect(openvpn_conf_connect_sender_for_reconnect, oep);
                            }
                            catch
                            {
                                connector_cancel_btn.Dispatcher.Invoke(new Action(() =>
                                {
                                    connector_cancel_btn.IsEnabled = true;
                                }));
                            }
                        }
                        else if (str.IndexOf("TLS key negotiation failed to occur within 60 seconds") >= 0)
                        {
                            // A TLS handshake that does not finish in 60 seconds leads to a
                            // reconnect after one second.
                            connector_cancel_btn.Dispatcher.Invoke(new Action(() =>
                            {
                                connector_cancel_btn.IsEnabled = false;
                            }));
                            try
                            {
                                EventArgs oep = new EventArgs();
                                vpn_reconnect_bool = true;

                                disconnect_vpn(sender, oep);
                                Thread.Sleep(1000);
                                connector_cancel_btn.Dispatcher.Invoke(new Action(() =>
                                {
                                    connector_cancel_btn.IsEnabled = true;
                                }));

                                try_to_connect(openvpn_conf_connect_sender_for_reconnect, oep);
                            }
                            catch
                            {
                                connector_cancel_btn.Dispatcher.Invoke(new Action(() =>
                                {
                                    connector_cancel_btn.IsEnabled = true;
                                }));
                            }
                        }
                        else if (str.IndexOf("VERIFY OK: depth=0,") >= 0)
                        {
                            // A verified certificate at depth 0 (the server's own certificate)
                            // moves progress to 40.
                            connect_main_progressbar.Dispatcher.Invoke(new Action(() =>
                            {
                                connect_main_progressbar.Value = 40;
                            }));
                        }
                        else if (str.IndexOf("r Connection Initiated with") >= 0)
                        {
                            // A line holding "r Connection Initiated with" moves progress to 60.
                            connect_main_progressbar.Dispatcher.Invoke(new Action(() =>
                            {
                                connect_main_progressbar.Value = 60;
                            }));
                        }
                        else if (str.IndexOf("Successful ARP Flush") >= 0)
                        {
                            // "Successful ARP Flush" moves progress to 80, the last step before
                            // completion.
                            connect_main_progressbar.Dispatcher.Invoke(new Action(() =>
                            {
                                connect_main_progressbar.Value = 80;
                            }));
                        }
                        else if (str.IndexOf("Completed With Errors") >= 0)
                        {
                            // "Completed With Errors" leads to a reconnect after a two-second
                            // pause.
                            connector_cancel_btn.Dispatcher.Invoke(new Action(() =>
                            {
                                connector_cancel_btn.IsEnabled = false;
                            }));
                            try
                            {
                                EventArgs oep = new EventArgs();
                                vpn_reconnect_bool = true;

                                disconnect_vpn(sender, oep);
                                Thread.Sleep(2000);
                                connector_cancel_btn.Dispatcher.Invoke(new Action(() =>
                                {
                                    connector_cancel_btn.IsEnabled = true;
                                }));
                                try_to_connect(openvpn_conf_connect_sender_for_reconnect, oep);

                            }
                            catch
                            {
                                connector_cancel_btn.Dispatcher.Invoke(new Action(() =>
                                {
                                    connector_cancel_btn.IsEnabled = true;
                                }));
                            }
                        }
                        else if (str.IndexOf("You must define TUN/TAP device") >= 0)
                        {
                            // When OpenVPN reports a missing TUN/TAP device, the config files are
                            // replaced before the reconnect.
                            connector_cancel_btn.Dispatcher.Invoke(new Action(() =>
                            {
                                connector_cancel_btn.IsEnabled = false;
                            }));
                            try
                            {
                                EventArgs oep = new EventArgs();
                                vpn_reconnect_bool = true;
                                // Unlike the bad-config branch, deleting and downloading have
                                // their own try. A failed download is logged as ERROR 2, and the
                                // disconnect and reconnect still go ahead.
                                try
                                {
                                    foreach (string need_file in all_conf_files)
                                    {
                                        try
                                        {
                                            File.Delete(System.AppDomain.CurrentDomain.BaseDirectory + "/config/" + need_file);
                                        }
                                        catch
                                        {
                                            Trace.WriteLine("ERROR: 1 (Process_OutputDataReceived)");
                                        }
                                    }
                                    download_config_files();
                                }
                                catch
                                {
                                    Trace.WriteLine("ERROR: 2 (Process_OutputDataReceived)");
                                }
                                disconnect_vpn(sender, oep);
                                Thread.Sleep(1000);
                                connector_cancel_btn.Dispatcher.Invoke(new Action(() =>
                                {
                                    connector_cancel_btn.IsEnabled = true;
                                }));
                                try_to_connect(openvpn_conf_connect_sender_for_reconnect, oep);
                            }
                            catch
                            {
                                connector_cancel_btn.Dispatcher.Invoke(new Action(() =>
                                {
                                    connector_cancel_btn.IsEnabled = true;
                                }));
                            }
                        }
                        else if (str.IndexOf("code=995") >= 0)
                        {
                            // Lines containing "code=995" lead to a plain reconnect after one
                            // second.
                            connector_cancel_btn.Dispatcher.Invoke(new Action(() =>
                            {
                                connector_cancel_btn.IsEnabled = false;
                            }));
                            try
                            {
                                EventArgs oep = new EventArgs();
                                vpn_reconnect_bool = true;

                                disconnect_vpn(sender, oep);
                                Thread.Sleep(1000);
                                connector_cancel_btn.Dispatcher.Invoke(new Action(() =>
                                {
                                    connector_cancel_btn.IsEnabled = true;
                                }));
                                try_to_connect(openvpn_conf_connect_sender_for_reconnect, oep);
                            }
                            catch
                            {
                                connector_cancel_btn.Dispatcher.Invoke(new Action(() =>
                                {
                                    connector_cancel_btn.IsEnabled = true;
                                }));
                            }
                        }
                        else if (str.IndexOf("Initialization Sequence Completed") >= 0)
                        {
                            // The tunnel is fully up, so progress is set to 100 and the success
                            // step runs for the server index of server_name_to_connect_new.
                            connect_main_progressbar.Dispatcher.Invoke(new Action(() =>
                            {
                                connect_main_progressbar.Value = 100;
                            }));
                            connecting_succesful_now(check_group_serv(server_name_to_connect_new));

                            try
                            {
                                // The main window is collapsed after connecting. The balloon tip
                                // below then shows the result from the taskbar icon.
                                this.Dispatcher.Invoke(new Action(() =>
                                {
                                    this.Visibility = System.Windows.Visibility.Collapsed;
                                }));
                                this.tb.Dispatcher.Invoke(new Action(() =>
                                {
                                    // countries_list, cities_list, addresslist and vpn_ping are
                                    // read at the same check_group_serv index, so they must stay
                                    // in the same order. The tip reads "Connected" with the
                                    // country, city, IP address and ping to the server in
                                    // milliseconds. An index outside any of these lists throws and
                                    // is logged as ERROR 3.
                                    this.tb.ShowBalloonTip("Подключено", "Страна: " + countries_list[check_group_serv(server_name_to_connect_new)] + "\nГород: " + cities_list[check_group_serv(server_name_to_connect_new)] + "\nIP-адрес: " + addresslist[check_group_serv(server_name_to_connect_new)].ToString() + "\nPing до сервера: " + vpn_ping[check_group_serv(server_name_to_connect_new)] + "мс", BalloonIcon.Info);
                                }));
                            }
                            catch
                            {
                                Trace.WriteLine("ERROR: 3 (Process_OutputDataReceived)");
                            }
                        }
                    }
                }
                else
                {
                    // The event also fires with null data, for example when the process output
                    // stream closes. Null and empty lines are only traced.
                    Trace.WriteLine("NULL Process_OutputDataReceived DETECTED");
                }
            }
            catch
            {
                Trace.WriteLine("ERROR: 4 (Process_OutputDataReceived)");
            }
        }
        /// <summary>
        /// Runs a cmd.exe command after a five-second wait. It is called on its own thread so the
        /// wait blocks only that thread. The command is passed to cmd.exe unchanged, so callers
        /// build the full "/C ..." string.
        /// </summary>
        public void exec_few_sec_route(string execommand)
        {
            Thread.Sleep(5000);
            Process procces_add_route = new Process();
            ProcessStartInfo Cmd_add_route = new ProcessStartInfo();
            Cmd_add_route.RedirectStandardInput = true;
            Cmd_add_route.RedirectStandardOutput = true;
            Cmd_add_route.UseShellExecute = false;
            Cmd_add_route.FileName = "cmd.exe";
            procces_add_route.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
            procces_add_route.StartInfo = Cmd_add_route;
            procces_add_route.StartInfo.CreateNoWindow = true;
            procces_add_route.StartInfo.Arguments = execommand;
            procces_add_route.StartInfo.Verb = "runas";
            procces_add_route.Start();
            procces_add_route.Dispose();
        }

        //--------------------------------------------------------------------- helpers
        public bool is_standart_openvpn_btn(Button sender)
        {
            try
            {
                // This is true only when this exact button object is in
                // all_standart_openvpn_btn_array. If the array is null, IndexOf throws and the
                // catch returns false.
                if (Array.IndexOf(all_standart_openvpn_btn_array, sender) > -1)
                {
                    return true;
                }
                return false;
            }
            catch
            {
                Trace.WriteLine("ERROR: 1 (is_standart_openvpn_btn)");
                return false;
            }
        }
        public bool is_pptp_btn(Button sender)
        {
            try
            {
                // This is the same membership test as above, against the PPTP button array.
                if (Array.IndexOf(all_pptp_btn_array, sender) > -1)
                {
                    return true;
                }
                return false;
            }
            catch
            {
                Trace.WriteLine("ERROR: 1 (is_pptp_btn)");
                return false;
            }
        }
        public bool is_l2tp_btn(Button sender)
        {
            try
            {
                // This is the same membership test as above, against the L2TP button array.
                if (Array.IndexOf(all_l2tp_btn_array, sender) > -1)
                {
                    return true;
                }
                return false;
            }
            catch
            {
                Trace.WriteLine("ERROR: 1 (is_l2tp_btn)");
                return false;
            }
        }
        public string check_conf_name_serv_int(Button sender)
        {
            try
            {
                // The button's position in all_standart_btns picks its config file.
                int conf_index = Array.IndexOf(all_standart_btns, sender);
                if (openvpn_use_tcp_protocol)
                {
                    // With the TCP flag set, the index moves 40 entries ahead in
                    // all_standart_conf_files. For example, button 3 maps to entry 3 without the
                    // flag and to entry 43 with it.
                    conf_index += 40;
                }
                return all_standart_conf_files[conf_index];
            }
            catch
            {
                Trace.WriteLine("ERROR: 1 (check_conf_name_serv_int)");
                // Any failure, such as a button missing from the array without the TCP flag (index
                // -1), falls back to the first entry of all_conf_files.
                return all_conf_files[0];
            }
        }
        //--------------------------------------------------------------------- main connect form show
        public void connection_form_open()
        {
            try
            {
                // The other panels are hidden and the connector panel is shown. Each change goes
                // through the Dispatcher, so this can be called from any thread.
                tab_control_main.Dispatcher.Invoke(new Action(() => {
                    tab_control_main.Visibility = System.Windows.Visibility.Hidden;
                }));
                login_main.Dispatcher.Invoke(new Action(() => {
                    login_main.Visibility = System.Windows.Visibility.Hidden;
                }));
                loading_main.Dispatcher.Invoke(new Action(() => {
                    loading_main.Visibility = System.Windows.Visibility.Hidden;
                }));

                connector_main.Dispatcher.Invoke(new Action(() => {
                    connector_main.Visibility = System.Windows.Visibility.Visible;
                }));
                // All four chain icons start hidden. connect_form then shows only the ones the
                // chosen method needs.
                main_connect_standart_ico.Dispatcher.Invoke(new Action(() => {
                    main_connect_standart_ico.Visibility = System.Windows.Visibility.Hidden;
                }));
                main_connect_standart_ico.Dispatcher.Invoke(new Action(() => {
                    Thickness main_connect_standart_ico_margin = main_connect_standart_ico.Margin;
                    // Left 240 is less than right 318, so the standard icon sits left of center.
                    // doublevpn and quadrovpn keep this position, and only standartvpn recenters
                    // it.
                    main_connect_standart_ico_margin.Left = 240;
                    main_connect_standart_ico_margin.Right = 318;
                    main_connect_standart_ico_margin.Top = 10;
                    main_connect_standart_ico_margin.Bottom = 217;
                    main_connect_standart_ico.Margin = main_connect_standart_ico_margin;
                }));
                main_connect_double_ico.Dispatcher.Invoke(new Action(() => {
                    main_connect_double_ico.Visibility = System.Windows.Visibility.Hidden;
                }));
                main_connect_quadro_first.Dispatcher.Invoke(new Action(() => {
                    main_connect_quadro_first.Visibility = System.Windows.Visibility.Hidden;
                }));
                main_connect_quadro_last.Dispatcher.Invoke(new Action(() => {
                    main_connect_quadro_last.Visibility = System.Windows.Visibility.Hidden;
                }));
            }
            catch
            {
                Trace.WriteLine("ERROR: 1 (connection_form_open)");
            }
        }
        
        //--------------------------------------------------------------------- connect forms init
        public void connect_form(string server_name, object pic, string method = "standartvpn", string sec_serv = "", string next_serv = "", string last_serv = "")
        {
            // The form is reset before the try. connection_form_open catches its own errors, so a
            // failed reset does not stop the layout below.
            connection_form_open();
            try
            {

                // connecting_fail_now is called before the new layout is drawn.
                connecting_fail_now();
                // A method string other than the three handled here leaves the cleared form with
                // no icons and does not set the progress to 5.
                if (method == "standartvpn")
                {
                    main_connect_standart_ico.Dispatcher.Invoke(new Action(() => {
                        main_connect_standart_ico.Visibility = System.Windows.Visibility.Visible;
                    }));
                    main_connect_standart_ico.Dispatcher.Invoke(new Action(() => {
                        Thickness main_connect_standart_ico_margin = main_connect_standart_ico.Margin;
                        // Equal left and right margins of 279 center the single icon.
                        main_connect_standart_ico_margin.Left = 279;
                        main_connect_standart_ico_margin.Right = 279;
                        main_connect_standart_ico_margin.Top = 10;
                        main_connect_standart_ico_margin.Bottom = 217;
                        main_connect_standart_ico.Margin = main_connect_standart_ico_margin;
                    }));
                    main_connect_standart_ico.Dispatcher.Invoke(new Action(() => {
                        var brush = new ImageBrush();
                        // pic must be text that int.Parse accepts as a number. Dispatcher.Invoke
                        // passes a FormatException from the delegate back to the catch, which
                        // skips the remaining steps, including the progress value.
                        brush.ImageSource = get_new_double_or_quadro_image_on_change(int.Parse(pic.ToString()));
                        main_connect_standart_img.Fill = brush;
                    }));
                    connect_main_progressbar.Dispatcher.Invoke(new Action(() => {
                        connect_main_progressbar.Value = 5;
                    }));
                }
                else if (method == "doublevpn")
                {
                    // The double layout keeps the off-center margin set in connection_form_open,
                    // so the two icons sit side by side.
                    main_connect_standart_ico.Dispatcher.Invoke(new Action(() => {
                        main_connect_standart_ico.Visibility = System.Windows.Visibility.Visible;
                    }));
                    main_connect_standart_ico.Dispatcher.Invoke(new Action(() => {
                        var brush = new ImageBrush();
                        brush.ImageSource = get_new_double_or_quadro_image_on_change(int.Parse(pic.ToString()));
                        main_connect_standart_img.Fill = brush;
                    }));
                    main_connect_double_ico.Dispatcher.Invoke(new Action(() => {
                        main_connect_double_ico.Visibility = System.Windows.Visibility.Visible;
                    }));
                    main_connect_double_ico.Dispatcher.Invoke(new Action(() => {
                        var brush = new ImageBrush();
                        // The second icon shows the image chosen by sec_serv.
                        brush.ImageSource = get_new_double_or_quadro_image_on_change(int.Parse(sec_serv));
                        main_connect_double_img.Fill = brush;
                    }));
                    connect_main_progressbar.Dispatcher.Invoke(new Action(() => {
                        connect_main_progressbar.Value = 5;
                    }));
                }
                else if (method == "quadrovpn")
                {
                    main_connect_standart_ico.Dispatcher.Invoke(new Action(() => {
                        main_connect_standart_ico.Visibility = System.Windows.Visibility.Visible;
                    }));
                    main_connect_standart_ico.Dispatcher.Invoke(new Action(() => {
                        var brush = new ImageBrush();
                        // In quadrovpn the images are spread across the icons as follows: the
                        // standard icon shows sec_serv, the double icon shows next_serv, the first
                        // quadro icon shows pic, and the last quadro icon shows last_serv.
                        brush.ImageSource = get_new_double_or_quadro_image_on_change(int.Parse(sec_serv));
                        main_connect_standart_img.Fill = brush;
                    }));
                    main_connect_double_ico.Dispatcher.Invoke(new Action(() => {
                        main_connect_double_ico.Visibility = System.Windows.Visibility.Visible;
                    }));
                    main_connect_double_ico.Dispatcher.Invoke(new Action(() => {
                        var brush = new ImageBrush();
                        brush.ImageSource = get_new_double_or_quadro_image_on_change(int.Parse(next_serv));
                        main_connect_double_img.Fill = brush;
                    }));
                    main_connect_quadro_first.Dispatcher.Invoke(new Action(() => {
                        main_connect_quadro_first.Visibility = System.Windows.Visibility.Visible;
                    }));
                    main_connect_quadro_first.Dispatcher.Invoke(new Action(() => {
                        var brush = new ImageBrush();
                        brush.ImageSource = get_new_double_or_quadro_image_on_change(int.Parse(pic.ToString()));
                        main_connect_quadro_first_img.Fill = brush;
                    }));
                    main_connect_quadro_last.Dispatcher.Invoke(new Action(() => {
                        main_connect_quadro_last.Visibility = System.Windows.Visibility.Visible;
                    }));
                    main_connect_quadro_last.Dispatcher.Invoke(new Action(() => {
                        var brush = new ImageBrush();
                        brush.ImageSource = get_new_double_or_quadro_image_on_change(int.Parse(last_serv));
                        main_connect_quadro_last_img.Fill = brush;
                    }));
                    connect_main_progressbar.Dispatcher.Invoke(new Action(() => {
                        connect_main_progressbar.Value = 5;
                    }));
                }
            }
            catch
            {
                Trace.WriteLine("ERROR: 1 (connect_form)");
            }
        }
        //--------------------------------------------------------------------- connect pptp method
        public void main_connect_pptp(string server)
        {
            // The address comes from addresslist at the index check_group_serv gives for
            // server_name_to_connect_new, not from the server argument.
            string server1_conn = addresslist[check_group_serv(server_name_to_connect_new)].ToString(); // Dynamic define settings by server_name_to_connect_new

            // создаем подключение через дтандартный класс [PPTP ONLY]
            // create connection with default class
            try
            {
                RasPhoneBook pb = new RasPhoneBook();
                connect_main_progressbar.Dispatcher.Invoke(new Action(() => {
                    connect_main_progressbar.Value = 20;
                }));
                // The phone book is opened before the entry is created or looked up.
                pb.Open();

                // A new VPN entry for the PPTP device is built every time. It is only added when
                // no entry named EntryName exists yet.
                RasEntry entry = RasEntry.CreateVpnEntry(EntryName, server1_conn, RasVpnStrategy.Default, RasDevice.GetDeviceByName("(PPTP)", RasDeviceType.Vpn));
                // An existing entry keeps its settings and only has its phone number (the server
                // address) replaced. Repeated connects therefore reuse one entry.
                if (pb.Entries.Contains(EntryName))
                {
                    RasEntry newEntry = pb.Entries[EntryName];
                    newEntry.PhoneNumber = server1_conn;
                    newEntry.Update();
                }
                else
                {
                    pb.Entries.Add(entry);
                }

                dialer.EntryName = EntryName;
                // The dialer is pointed at the All Users phone book path.
                dialer.PhoneBookPath = RasPhoneBook.GetPhoneBookPath(RasPhoneBookType.AllUsers);
                // The handler of the last call, a retry included, is taken off the shared dialer
                // first, so a completion dials again once.
                dialer.DialCompleted -= pptp_dial_completed;
                // The lambda captures server1_conn, so a failed dial retries with the address
                // resolved on this call.
                pptp_dial_completed = (sender, e) => Dialer_DialCompleted(sender, e, server1_conn);
                dialer.DialCompleted += pptp_dial_completed;
            }
            catch
            {
                Trace.WriteLine("ERROR: 1 (main_connect_pptp)");
                // Any failure while preparing the entry or the handler returns before dialing, so
                // no dial starts.
                return;
            }
            try
            {
                // user_info is read by position, with index 0 as the user name and index 1 as the
                // password.
                dialer.Credentials = new NetworkCredential(user_info[0], user_info[1]);
                // DialAsync returns at once. The result arrives later through DialCompleted, and
                // the handle is used below to watch the connection.
                handle = dialer.DialAsync();

                // The previous watcher is disposed first, so only one watcher at a time can raise
                // Connected into connected_pptp.
                if (pptp_watcher != null) { pptp_watcher.Dispose(); }
                RasConnectionWatcher rasWatcher = pptp_watcher = new RasConnectionWatcher();
                rasWatcher.Connected += connected_pptp;
                rasWatcher.Handle = handle;
                // Events start only after Connected is hooked up and Handle is set.
                rasWatcher.EnableRaisingEvents = true;
            }
            catch
            {
                Trace.WriteLine("ERROR: 2 (main_connect_pptp)");
            }
        }

        public void Dialer_DialCompleted(object sender, DialCompletedEventArgs e, string server)
        {
            try
            {
                // A cancelled dial does nothing. A timed-out or failed dial starts a full new
                // attempt through main_connect_pptp.
                if (!e.Cancelled)
                {
                    if (e.TimedOut)
                    {
                        // The retry builds the entry again and swaps the DialCompleted handler
                        // before dialing, so each completion leads to one new dial.
                        main_connect_pptp(server);
                    }
                    else if (e.Error != null)
                    {
                        main_connect_pptp(server);
                    }
                    else if (e.Connected)
                    {

                    }
                }
            }
            catch
            {
                Trace.WriteLine("ERROR: 1 (Dialer_DialCompleted)");
            }
        }
        public void connected_pptp(object sender, RasConnectionEventArgs e)
        {
            try
            {
                // The PPTP success path matches the OpenVPN one: progress 100, the success step,
                // the window collapsed, and the same balloon tip.
                connect_main_progressbar.Dispatcher.Invoke(new Action(() => {
                    connect_main_progressbar.Value = 100;
                }));
                connecting_succesful_now(check_group_serv(server_name_to_connect_new));
                this.Dispatcher.Invoke(new Action(() => {
                    this.Visibility = System.Windows.Visibility.Collapsed;
                }));
                this.tb.Dispatcher.Invoke(new Action(() => {
                    this.tb.ShowBalloonTip("Подключено", "Страна: " + countries_list[check_group_serv(server_name_to_connect_new)] + "\nГород: " + cities_list[check_group_serv(server_name_to_connect_new)] + "\nIP-адрес: " + addresslist[check_group_serv(server_name_to_connect_new)].ToString() + "\nPing до сервера: " + vpn_ping[check_group_serv(server_name_to_connect_new)] + "мс", BalloonIcon.Info);
                }));
            }
            catch
            {
                Trace.WriteLine("ERROR: 1 (connected_pptp)");
            }
        }
        //--------------------------------------------------------------------- login screen
        public void login_board_login(object sender, EventArgs e)
        {
            try
            {
                // Login runs on a new thread, so the window stays responsive while
                // login_board_login_func works.
                Thread T1 = new Thread(login_board_login_func);
                T1.Start();
            }
            catch
            {
                Trace.WriteLine("ERROR: 1 (login_board_login)");
            }
        }
        public void login_from_enter(object sender, KeyEventArgs e)
        {
            try
            {
                // Only the Return key starts login, and it uses the same path as the login button.
                if (e.Key == Key.Return)
                {
                    login_board_login(sender, e);
                }
            }
            catch
            {
                Trace.WriteLine("ERROR: 1 (login_from_enter)");
            }
        }
    }
}
