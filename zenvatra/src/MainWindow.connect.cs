/*
 * Sets up a VPN connection from a server choice and, when non-VPN traffic is to be blocked,
 * rewrites the Windows routing table with route commands run through cmd.exe. try_to_connect
 * checks the subscription and hands the work to a worker thread running try_co_connect_th. That
 * thread picks the default gateway, decodes the chosen server and mode, adds a host route to the
 * server with route_add, and then starts OpenVPN, PPTP or L2TP. For OpenVPN,
 * check_ip_on_config_file points the chosen .ovpn file at the server address before
 * main_connection_fu writes the credentials file and launches openvpn.exe. The fields def_gateway,
 * def_gateway_loc_ip and server_name_to_connect_new are shared, so block_non_vpn_traffic and
 * main_connect_l2tp read values that try_co_connect_th sets.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Threading;
using System.Diagnostics;
using System.Net.NetworkInformation;
using System.Net;
using System.Net.Sockets;
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;
using DotRas;
using Microsoft.Win32;
using MahApps.Metro.Controls;

namespace zenvatra
{
    public partial class MainWindow : MetroWindow
    {
        /// <summary>
        /// Replaces the default route with a host route to the VPN server, so the server stays
        /// reachable through the physical gateway while the default route via that gateway is gone.
        /// The server address comes from addresslist indexed by
        /// check_group_serv(server_name_to_connect_new). Any exception in the first stage only
        /// writes a trace line, and the second stage still runs.
        /// </summary>
        public void block_non_vpn_traffic()
        {
            try
            {
                // An empty def_gateway means no gateway is known yet, so one is looked up here;
                // otherwise the else branch uses the stored value as it is.
                if (this.def_gateway == "")
                {
                    try
                    {
                        // non_vpn_block_interface holds an adapter name; an empty value or "0"
                        // means no adapter was picked, so any adapter that is up may supply the
                        // gateway.
                        if (non_vpn_block_interface == "" || non_vpn_block_interface == "0")
                        {
                            ip_serv_to_connect = addresslist[check_group_serv(server_name_to_connect_new)].ToString();
                            // No gateway is known yet: the first IPv4 gateway of an adapter that is up
                            // is taken; with none, First() throws and no route is changed.
                            def_gateway = NetworkInterface.GetAllNetworkInterfaces().Where(n => n.OperationalStatus == OperationalStatus.Up).SelectMany(n => n.GetIPProperties().GatewayAddresses).Select(g => g.Address.ToString()).First(g => g.IndexOf(":") < 0);
                            // Each route change runs in a hidden cmd.exe started with /C, which
                            // exits after its command; the Process is disposed right after Start,
                            // so its exit code and output are never read and nothing waits for it.
                            Process cmd = new Process();
                            ProcessStartInfo StartInfo = new ProcessStartInfo();
                            StartInfo.RedirectStandardInput = true;
                            StartInfo.RedirectStandardOutput = true;
                            StartInfo.UseShellExecute = false;
                            StartInfo.FileName = "cmd.exe";
                            cmd.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                            cmd.StartInfo = StartInfo;
                            cmd.StartInfo.CreateNoWindow = true;
                            cmd.StartInfo.Arguments = "/C route delete 0.0.0.0 " + def_gateway + "&& route add " + ip_serv_to_connect + " mask 255.255.255.255 " + def_gateway + " metric 1";
                            cmd.StartInfo.Verb = "runas";
                            cmd.Start();
                            cmd.Dispose();
                        }
                        else
                        {
                            ip_serv_to_connect = addresslist[check_group_serv(server_name_to_connect_new)].ToString();
                            // Every adapter is visited. The one named in non_vpn_block_interface
                            // only sets def_gateway, while each other adapter runs the full lookup
                            // and issues the delete and add commands, so with several other
                            // adapters the same pair of commands is sent once per adapter.
                            foreach (NetworkInterface n in NetworkInterface.GetAllNetworkInterfaces())
                            {
                                if (n.Name == non_vpn_block_interface)
                                {
                                    string def_gateway_loc_ip_dev = string.Empty;
                                    foreach (IPAddress ip4 in Dns.GetHostAddresses(Dns.GetHostName()))
                                    {
                                        if (ip4.AddressFamily == AddressFamily.InterNetwork)
                                        {
                                            def_gateway_loc_ip_dev = ip4.ToString();
                                            break;
                                        }
                                    }

                                    // The adapter's first gateway is taken. If it contains ':'
                                    // (IPv6) or '%' (a scope id), the second entry is used
                                    // instead, which needs the adapter to list at least two
                                    // gateways, or ElementAt throws into the catch below.
                                    def_gateway = n.GetIPProperties().GatewayAddresses.FirstOrDefault().Address.ToString();
                                    if (def_gateway.IndexOf("%") > 0 || def_gateway.IndexOf(":") > 0)
                                    {
                                        def_gateway = n.GetIPProperties().GatewayAddresses.ElementAt(1).Address.ToString();
                                    }
                                    if (def_gateway == "0.0.0.0" || def_gateway == "")
                                    {
                                        if (def_gateway == "") { def_gateway = "0.0.0.0"; }
                                        if (def_gateway_loc_ip_dev != String.Empty) { def_gateway_loc_ip = def_gateway_loc_ip_dev; }
                                    }
                                }
                                else
                                {
                                    string def_gateway_loc_ip_dev = string.Empty;
                                    foreach (IPAddress ip4 in Dns.GetHostAddresses(Dns.GetHostName()))
                                    {
                                        if (ip4.AddressFamily == AddressFamily.InterNetwork)
                                        {
                                            def_gateway_loc_ip_dev = ip4.ToString();
                                            break;
                                        }
                                    }


                                    // Collects the gateways of all adapters that are up, in
                                    // enumeration order. The query is lazy, so each First or
                                    // ElementAt below enumerates the adapters again.
                                    var up_gateways = NetworkInterface.GetAllNetworkInterfaces()
                                   .SelectMany(nics => nics.GetIPProperties().GatewayAddresses, (nics, props) => new { nics, props })
                                   .Where(e => e.nics.OperationalStatus == OperationalStatus.Up)
                                   .Select(e => e.props.Address.ToString());
                                    // First() throws when no up adapter has a gateway, which ends
                                    // the try, logs error 1 and leaves the routes untouched.
                                    def_gateway = up_gateways.First();

                                    if (def_gateway.IndexOf("%") > 0 || def_gateway.IndexOf(":") > 0)
                                    {
                                        def_gateway = up_gateways.ElementAt(1);
                                    }
                                    if (def_gateway == "0.0.0.0" || def_gateway == "")
                                    {
                                        if (def_gateway == "") { def_gateway = "0.0.0.0"; }
                                        if (def_gateway_loc_ip_dev != String.Empty) { def_gateway_loc_ip = def_gateway_loc_ip_dev; }
                                    }

                                    ip_serv_to_connect = addresslist[check_group_serv(server_name_to_connect_new)].ToString();
                                    Process cmd2 = new Process();
                                    ProcessStartInfo StartInfo2 = new ProcessStartInfo();
                                    StartInfo2.RedirectStandardInput = true;
                                    StartInfo2.RedirectStandardOutput = true;
                                    StartInfo2.UseShellExecute = false;
                                    StartInfo2.FileName = "cmd.exe";
                                    cmd2.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                                    cmd2.StartInfo = StartInfo2;
                                    cmd2.StartInfo.CreateNoWindow = true;
                                    // Here the delete and the add are two separate shells, so the
                                    // add is issued whether or not the delete worked. Both are
                                    // started without waiting, so their order of completion is not
                                    // fixed.
                                    cmd2.StartInfo.Arguments = "/C route delete 0.0.0.0 " + def_gateway;
                                    cmd2.StartInfo.Verb = "runas";
                                    cmd2.Start();
                                    cmd2.Dispose();
                                    Process cmd3 = new Process();
                                    ProcessStartInfo StartInfo3 = new ProcessStartInfo();
                                    StartInfo3.RedirectStandardInput = true;
                                    StartInfo3.RedirectStandardOutput = true;
                                    StartInfo3.UseShellExecute = false;
                                    StartInfo3.FileName = "cmd.exe";
                                    cmd3.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                                    cmd3.StartInfo = StartInfo3;
                                    cmd3.StartInfo.CreateNoWindow = true;
                                    cmd3.StartInfo.Arguments = "/C route add " + ip_serv_to_connect + " mask 255.255.255.255 " + def_gateway + " metric 1";
                                    cmd3.StartInfo.Verb = "runas";
                                    cmd3.Start();
                                    cmd3.Dispose();
                                }
                            }
                        }
                    }
                    catch
                    {
                        // Logs the failure; ERROR 2 below covers failures outside this inner try.
                        Trace.WriteLine("ERROR: 1 (block_non_vpn_traffic)");
                    }
                }
                else
                {
                    // A gateway is already known in def_gateway, so it is used as is for the same
                    // delete and host-route pair, again as two independent cmd.exe runs.
                    ip_serv_to_connect = addresslist[check_group_serv(server_name_to_connect_new)].ToString();

                    Process cmd4 = new Process();
                    ProcessStartInfo StartInfo4 = new ProcessStartInfo();
                    StartInfo4.RedirectStandardInput = true;
                    StartInfo4.RedirectStandardOutput = true;
                    StartInfo4.UseShellExecute = false;
                    StartInfo4.FileName = "cmd.exe";
                    cmd4.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                    cmd4.StartInfo = StartInfo4;
                    cmd4.StartInfo.CreateNoWindow = true;
                    cmd4.StartInfo.Arguments = "/C route delete 0.0.0.0 " + def_gateway;
                    cmd4.StartInfo.Verb = "runas";
                    cmd4.Start();
                    cmd4.Dispose();

                    Process cmd5 = new Process();
                    ProcessStartInfo StartInfo5 = new ProcessStartInfo();
                    StartInfo5.RedirectStandardInput = true;
                    StartInfo5.RedirectStandardOutput = true;
                    StartInfo5.UseShellExecute = false;
                    StartInfo5.FileName = "cmd.exe";
                    cmd5.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                    cmd5.StartInfo = StartInfo5;
                    cmd5.StartInfo.CreateNoWindow = true;
                    cmd5.StartInfo.Arguments = "/C route add " + ip_serv_to_connect + " mask 255.255.255.255 " + def_gateway + " metric 1";
                    cmd5.StartInfo.Verb = "runas";
                    cmd5.Start();
                    cmd5.Dispose();
                }
            }
            catch { Trace.WriteLine("ERROR: 2 (block_non_vpn_traffic)"); }

            // Independent second stage; any failure here is ignored silently.
            try
            {
                if (this.block_curr_local_ip != "" && this.block_curr_gateway_ip != "")
                {
                    Process cmd4 = new Process();
                    ProcessStartInfo StartInfo4 = new ProcessStartInfo();
                    StartInfo4.RedirectStandardInput = true;
                    StartInfo4.RedirectStandardOutput = true;
                    StartInfo4.UseShellExecute = false;
                    StartInfo4.FileName = "cmd.exe";
                    cmd4.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                    cmd4.StartInfo = StartInfo4;
                    cmd4.StartInfo.CreateNoWindow = true;
                    cmd4.StartInfo.Arguments = "/C route add 0.0.0.0 mask 128.0.0.0 " + this.block_curr_gateway_ip + " && route add 128.0.0.0 mask 128.0.0.0 " + this.block_curr_gateway_ip;
                    cmd4.StartInfo.Verb = "runas";
                    cmd4.Start();
                    cmd4.Dispose();
                }
            }
            catch { }
        }

        /// <summary>
        /// Entry point for a connect request. sender is either a server Button or a "mode:server"
        /// string and is passed unchanged to try_co_connect_th.
        /// </summary>
        public void try_to_connect(object sender, EventArgs e)
        {
            try
            {
                if (subs_activate_can_connect == true)
                {
                    // The connect work runs on a new thread so the caller is not held up while
                    // routes are changed and tunnels start.
                    Thread simple_thr_try_co_connect = new Thread(() => try_co_connect_th(sender, e));
                    simple_thr_try_co_connect.Start();
                }
                else
                {
                    // Without an active subscription, the user is asked whether to renew and open
                    // the account page. The modal box blocks until answered, after which
                    // get_cabinet_syn runs on its own thread whatever the answer.
                    MessageBoxResult res = System.Windows.MessageBox.Show("Для подключения к VPN сети, пожалуйста продлите вашу подписку! Хотите перейти в личный кабинет?", "Внимание", MessageBoxButton.YesNo, MessageBoxImage.Question);
                    Thread get_cab_syn = new Thread(get_cabinet_syn);
                    get_cab_syn.Start();
                    if (res == MessageBoxResult.Yes)
                    {
                        Process.Start("https://portal.example/ru/account/");
                    }
                }
                // This runs after either branch, so non_vpnblock_checker is started even when no
                // connection was attempted.
                if (non_vpn_block_use) { non_vpnblock_checker.Start(); }
            }
            catch
            {
                Trace.WriteLine("ERROR: (try_to_connect)");
            }
        }

        /// <summary>
        /// Worker-thread body of a connect request. It refreshes def_gateway when blocking is on,
        /// then decodes sender and dispatches to the protocol-specific start. Because it runs off
        /// the UI thread, controls are touched only through their Dispatcher.
        /// </summary>
        public void try_co_connect_th(object sender, EventArgs e)
        {
            connector_cancel_btn.Dispatcher.Invoke(new System.Action(() => { connector_cancel_btn.IsEnabled = false; }));
            timer2.Start();
            try
            {
                try
                {
                    // Only when non-VPN blocking is used, the first up gateway is taken unless it
                    // is IPv6 or scoped. In that case the second is taken only if it passes the
                    // same test. If both fail, def_gateway keeps its previous value.
                    if (non_vpn_block_use)
                    {
                        string def_gateway_loc_ip_dev = string.Empty;
                        foreach (IPAddress ip4 in Dns.GetHostAddresses(Dns.GetHostName()))
                        {
                            if (ip4.AddressFamily == AddressFamily.InterNetwork)
                            {
                                def_gateway_loc_ip_dev = ip4.ToString();
                                break;
                            }
                        }

                        var up_gateways = NetworkInterface.GetAllNetworkInterfaces()
                       .SelectMany(nics => nics.GetIPProperties().GatewayAddresses, (nics, props) => new { nics, props })
                       .Where(ip => ip.nics.OperationalStatus == OperationalStatus.Up)
                       .Select(ip => ip.props.Address.ToString());


                        if (up_gateways.First().IndexOf("%") > 0 || up_gateways.First().IndexOf(":") > 0)
                        {
                            if (up_gateways.ElementAt(1).IndexOf("%") <= 0 && up_gateways.ElementAt(1).IndexOf(":") <= 0)
                            {
                                def_gateway = up_gateways.ElementAt(1);
                            }
                        }
                        else
                        {
                            def_gateway = up_gateways.First();
                        }

                        if (def_gateway == "0.0.0.0" || def_gateway == "")
                        {
                            if (def_gateway == "") { def_gateway = "0.0.0.0"; }
                            if (def_gateway_loc_ip_dev != String.Empty) { def_gateway_loc_ip = def_gateway_loc_ip_dev; }
                        }
                    }
                }
                catch
                {
                    Trace.WriteLine("ERROR: 1 (try_co_connect_th)");
                }
                // A string sender has the form "mode:index" or "mode:a-b…". The whole string is
                // kept in server_name_to_connect_new, which check_group_serv reads in
                // block_non_vpn_traffic and main_connect_l2tp.
                if (sender.GetType().ToString() == "System.String")
                {
                    clear_form();
                    server_name_to_connect_new = sender.ToString();
                    // The string is split at ':'. E.g. "1:3-7" gives mode "1" and sender "3-7"; a
                    // string with no ':' makes [1] throw into the outer catch.
                    string new_vpn_mode = sender.ToString().Split(':')[0];
                    sender = sender.ToString().Split(':')[1];

                    // A '-' marks a list of server indices: mode 1 reads two and mode 2 reads
                    // four, while any other mode with '-' does nothing. Only getdata[0] gets a
                    // host route via route_add and is written into the config.
                    if (sender.ToString().IndexOf("-") >= 0)
                    {
                        string[] getdata = sender.ToString().Split('-');
                        if (new_vpn_mode == "1")
                        {
                            // The host route is added before the config is rewritten and OpenVPN
                            // starts, so the server is reachable through the old gateway once the
                            // tunnel comes up.
                            route_add(this.addresslist[Int32.Parse(getdata[0])].ToString());
                            connect_form(getdata[0], getdata[0], "doublevpn", getdata[1], "", "");
                            openvpn_conf_connect_sender_for_reconnect = server_name_to_connect_new;
                            check_ip_on_config_file((getdata[0]), new_vpn_mode);
                            main_connection_fu("double.ovpn");
                        }
                        else if (new_vpn_mode == "2")
                        {
                            route_add(this.addresslist[Int32.Parse(getdata[0])].ToString());
                            connect_form(getdata[0], getdata[0], "quadrovpn", getdata[1], getdata[2], getdata[3]);
                            openvpn_conf_connect_sender_for_reconnect = server_name_to_connect_new;
                            check_ip_on_config_file((getdata[0]), new_vpn_mode);
                            main_connection_fu("quadro.ovpn");
                        }
                    }
                    else
                    {
                        // Single-index modes: 0 is OpenVPN with standard.ovpn, 5 is OpenVPN with
                        // standard_TCP.ovpn, 3 is PPTP and 4 is L2TP. E.g. "4:12" adds a route to
                        // addresslist[12] and dials L2TP. main_connect_l2tp takes its address from
                        // server_name_to_connect_new, not from its empty argument.
                        if (new_vpn_mode == "0")
                        {
                            route_add(this.addresslist[Int32.Parse(sender.ToString())].ToString());
                            connect_form(sender.ToString(), sender.ToString(), "standartvpn", "", "", "");
                            openvpn_conf_connect_sender_for_reconnect = server_name_to_connect_new;
                            check_ip_on_config_file(sender.ToString(), new_vpn_mode);
                            main_connection_fu("standard.ovpn");
                        }
                        else if (new_vpn_mode == "3")
                        {
                            route_add(this.addresslist[Int32.Parse(sender.ToString())].ToString());
                            connect_form(sender.ToString(), sender.ToString(), "standartvpn", "", "", "");
                            openvpn_conf_connect_sender_for_reconnect = server_name_to_connect_new;
                            main_connect_pptp("");
                        }
                        else if (new_vpn_mode == "4")
                        {
                            route_add(this.addresslist[Int32.Parse(sender.ToString())].ToString());
                            connect_form(sender.ToString(), sender.ToString(), "standartvpn", "", "", "");
                            openvpn_conf_connect_sender_for_reconnect = server_name_to_connect_new;
                            main_connect_l2tp("");
                        }
                        else if (new_vpn_mode == "5")
                        {
                            route_add(this.addresslist[Int32.Parse(sender.ToString())].ToString());
                            connect_form(sender.ToString(), sender.ToString(), "standartvpn", "", "", "");
                            openvpn_conf_connect_sender_for_reconnect = server_name_to_connect_new;
                            check_ip_on_config_file(sender.ToString(), new_vpn_mode);
                            main_connection_fu("standard_TCP.ovpn");
                        }
                    }
                }
                else
                {
                    // Any other sender is cast to Button, so a different type throws into the
                    // outer catch. The button's config name and its kind select what to start.
                    // This path sets neither server_name_to_connect_new nor a host route.
                    Button cur_server_button = (Button)(sender);
                    clear_form();
                    connect_form(check_conf_name_serv_int(cur_server_button), cur_server_button, "standartvpn", "", "", "");

                    if (is_standart_openvpn_btn(cur_server_button))
                    {
                        openvpn_conf_connect_sender_for_reconnect = sender;
                        main_connection_fu(check_conf_name_serv_int(cur_server_button));
                    }
                    else if (is_pptp_btn(cur_server_button))
                    {
                        // The button's position in all_pptp_btn_array picks the matching
                        // vpn_servers entry; the L2TP branch does the same with
                        // all_l2tp_btn_array.
                        main_connect_pptp(vpn_servers[Array.IndexOf(all_pptp_btn_array, cur_server_button)]);
                    }
                    else if (is_l2tp_btn(cur_server_button))
                    {
                        main_connect_l2tp(vpn_servers[Array.IndexOf(all_l2tp_btn_array, cur_server_button)]);
                    }
                }
            }
            catch
            {
                Trace.WriteLine("ERROR: 2 (try_co_connect_th)");
            }
        }

        /// <summary>
        /// Adds a host route to ip through the gateway saved as old_def_gateway in the
        /// application's Config key under HKEY_LOCAL_MACHINE. Does nothing unless non_vpn_block_use
        /// is set, and swallows every error.
        /// </summary>
        public void route_add(string ip)
        {
            if (non_vpn_block_use)
            {
                try
                {
                    string def_gateway_local_ip = "";
                    try
                    {
                        // A missing key makes OpenSubKey return null and GetValue throw, leaving
                        // the value empty; a missing value yields null instead.
                        RegistryKey key1 = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\" + @"EvtaNor Connector\" + @"Config");
                        def_gateway_local_ip = (string)key1.GetValue("old_def_gateway_loc_ip");
                        key1.Close();
                    }
                    catch { }

                    string old_gateway = "";
                    try
                    {
                        RegistryKey key2 = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\" + @"EvtaNor Connector\" + @"Config");
                        old_gateway = (string)key2.GetValue("old_def_gateway");
                        key2.Close();
                    }
                    catch { }

                    string gateway = "";
                    if (old_gateway == "0.0.0.0" && def_gateway_local_ip != String.Empty)
                    {
                        gateway = def_gateway_local_ip;
                    }
                    else { gateway = old_gateway; }

                    IPAddress gateway_address;
                    if (!IPAddress.TryParse(gateway, out gateway_address)) { gateway = ""; }

                    Process cmd3 = new Process();
                    ProcessStartInfo StartInfo3 = new ProcessStartInfo();
                    StartInfo3.RedirectStandardInput = true;
                    StartInfo3.RedirectStandardOutput = true;
                    StartInfo3.UseShellExecute = false;
                    StartInfo3.FileName = "cmd.exe";
                    cmd3.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                    cmd3.StartInfo = StartInfo3;
                    cmd3.StartInfo.CreateNoWindow = true;
                    cmd3.StartInfo.Arguments = "/C route add " + ip + " " + gateway;
                    cmd3.StartInfo.Verb = "runas";
                    cmd3.Start();
                    cmd3.Dispose();
                }
                catch { }
            }
        }

        /// <summary>
        /// Makes the remote line of the OpenVPN config for vpn_mode point at
        /// addresslist[server_index] and ensures the file carries a block-outside-dns option. The
        /// file in config is rewritten only when one of the two has to change. Modes other than 0,
        /// 1, 2 and 5 leave conf_file empty, so opening the reader fails and the catch only logs.
        /// </summary>
        public void check_ip_on_config_file(string server_index, string vpn_mode)
        {
            try
            {
                string conf_file = "";
                if (vpn_mode == "0")
                {
                    conf_file = "standard.ovpn";
                }
                else if (vpn_mode == "1")
                {
                    conf_file = "double.ovpn";
                }
                else if (vpn_mode == "2")
                {
                    conf_file = "quadro.ovpn";
                }
                else if (vpn_mode == "5")
                {
                    conf_file = "standard_TCP.ovpn";
                }

                StreamReader sr;
                sr = new StreamReader(AppDomain.CurrentDomain.BaseDirectory + "/config/" + conf_file);

                string file_IP = "";
                string s2 = "";
                string s1 = "";
                string file_IP_old = "";
                bool block_outside_dns_available = false; //опция запрета модификации системных dns клиентом открытого vpn

                //цикл проверки ip в конф файле
                while ((s1 = sr.ReadLine()) != null)
                {
                    // The whole file is rebuilt in s2 with Environment.NewLine after every line,
                    // so a rewrite normalises line endings and always ends with a newline.
                    s2 = s2 + s1 + Environment.NewLine;
                    // When several lines contain "remote ", the last one wins; "block-outside-dns"
                    // anywhere in the file counts as present.
                    if (s1.IndexOf("remote ") >= 0)
                    {
                        file_IP = s1;
                        file_IP_old = s1;
                    }
                    else if (s1.IndexOf("block-outside-dns") >= 0)
                    {
                        block_outside_dns_available = true;
                    }
                }

                file_IP = file_IP.Substring(7);
                file_IP = file_IP.Substring(0, file_IP.IndexOf(" "));
                if (file_IP == "")
                {
                    file_IP = "remote " + this.addresslist[Int32.Parse(server_index)].ToString() + " " + file_IP_old.Substring(8);
                    sr.Close();
                    if (file_IP_old == file_IP)
                    {
                        // The option line is appended only when absent, so repeated calls do not
                        // add it twice.
                        if (!block_outside_dns_available)
                        {
                            StreamWriter sw = new StreamWriter(AppDomain.CurrentDomain.BaseDirectory + "/config/" + conf_file);
                            s2 = s2 + Environment.NewLine + "setenv opt block-outside-dns";
                            sw.Write(s2);
                            sw.Close();
                        }
                    }
                    else
                    {
                        // Replace swaps every occurrence of the old line text in the file, not
                        // only the matched line.
                        s2 = s2.Replace(file_IP_old, file_IP);
                        StreamWriter sw = new StreamWriter(AppDomain.CurrentDomain.BaseDirectory + "/config/" + conf_file);

                        if (!block_outside_dns_available)
                        {
                            s2 = s2 + Environment.NewLine + "setenv opt block-outside-dns";
                        }
                        sw.Write(s2);
                        sw.Close();
                    }
                }
                else
                {
                    sr.Close();
                    // When the host already matches, only the DNS option is checked. Otherwise
                    // every occurrence of the old host text anywhere in the file is replaced, not
                    // only within the remote line.
                    if (file_IP == this.addresslist[Int32.Parse(server_index)].ToString())
                    {
                        if (!block_outside_dns_available)
                        {
                            StreamWriter sw = new StreamWriter(AppDomain.CurrentDomain.BaseDirectory + "/config/" + conf_file);
                            s2 = s2 + Environment.NewLine + "setenv opt block-outside-dns";
                            sw.Write(s2);
                            sw.Close();
                        }
                    }
                    else
                    {
                        s2 = s2.Replace(file_IP, this.addresslist[Int32.Parse(server_index)].ToString());
                        StreamWriter sw = new StreamWriter(AppDomain.CurrentDomain.BaseDirectory + "/config/" + conf_file);

                        if (!block_outside_dns_available)
                        {
                            s2 = s2 + Environment.NewLine + "setenv opt block-outside-dns";
                        }
                        sw.Write(s2);
                        sw.Close();
                    }
                }
            }
            catch
            {
                Trace.WriteLine("ERROR: (check_ip_on_config_file)");
            }
        }

        /// <summary>
        /// Creates or updates an L2TP phone-book entry for the server address, sets the pre-shared
        /// key and starts an asynchronous dial with a watcher that reports the connection. The
        /// address comes from addresslist via check_group_serv(server_name_to_connect_new); the
        /// server argument is not used for it.
        /// </summary>
        public void main_connect_l2tp(string server)
        {
            string server1_conn = addresslist[check_group_serv(server_name_to_connect_new)].ToString();
            try
            {
                RasPhoneBook pbk = new RasPhoneBook();
                // The progress bar is set through its Dispatcher because this method is called
                // from the worker thread in try_co_connect_th.
                connect_main_progressbar.Dispatcher.Invoke(new System.Action(() =>
                {
                    connect_main_progressbar.Value = 20;
                }));

                pbk.Open();

                RasEntry newEntry = RasEntry.CreateVpnEntry(l2tpConName, server1_conn, RasVpnStrategy.L2tpOnly, RasDevice.GetDeviceByName("(L2TP)", RasDeviceType.Vpn));

                // Add the new entry to the phone book.                
                if (pbk.Entries.Contains(l2tpConName))
                {
                    // An existing entry named l2tpConName is reused, and only its phone number
                    // changes to the new address.
                    RasEntry temp_new_l2tp_entry = pbk.Entries[l2tpConName];
                    temp_new_l2tp_entry.PhoneNumber = server1_conn;
                    temp_new_l2tp_entry.Update();
                }
                else
                {
                    pbk.Entries.Add(newEntry);
                }

                try
                {
                    // The key is applied to the entry as stored in the phone book, whichever
                    // branch put it there. A failure here is logged and dialing still goes on.
                    RasEntry newEntry1 = pbk.Entries[l2tpConName];
                    newEntry1.Options.UsePreSharedKey = true;
                    newEntry1.UpdateCredentials(RasPreSharedKey.Client, "YOUR_L2TP_PRESHARED_KEY");
                    newEntry1.Update();
                }
                catch
                {
                    Trace.WriteLine("ERROR 9: (L2TP CONNECTION)");
                }

                l2tpdialer.EntryName = l2tpConName;
                l2tpdialer.PhoneBookPath = RasPhoneBook.GetPhoneBookPath(RasPhoneBookType.AllUsers);

                // The handler of the last call is taken off first, so a completion dials again once.
                l2tpdialer.DialCompleted -= l2tp_dial_completed;
                l2tp_dial_completed = (sender, e) => Dialer_DialCompletedl2tp(sender, e, server1_conn);
                l2tpdialer.DialCompleted += l2tp_dial_completed;
            }
            catch
            {
                Trace.WriteLine("ERROR 1: (L2TP CONNECTION)");
                // If setup fails, no dial starts and the credentials below are not set.
                return;
            }

            try
            {
                // Set the connection credentials.                
                l2tpdialer.Credentials = new System.Net.NetworkCredential(user_info[0], user_info[1]);

                // Begin dialing asynchronously.                
                l2tphandle = l2tpdialer.DialAsync();

                // Only one watcher is kept. The previous one is disposed before a new one is bound
                // to the new handle, and its Connected event goes to connected_pptp.
                if (l2tp_watcher != null) { l2tp_watcher.Dispose(); }
                RasConnectionWatcher watcher = l2tp_watcher = new RasConnectionWatcher();
                watcher.Connected += new EventHandler<RasConnectionEventArgs>(connected_pptp);

                // Specify the connection being watched.

                watcher.Handle = l2tphandle;
                // Events are enabled only after Handle is set, so the watcher reports on the new
                // connection.
                watcher.EnableRaisingEvents = true;
            }
            catch
            {
                Trace.WriteLine("ERROR 2: (L2TP CONNECTION)");
            }
        }

        /// <summary>
        /// Completion handler wired in main_connect_l2tp. A timeout or an error starts
        /// main_connect_l2tp again with no limit on attempts, so only cancellation or success ends
        /// the cycle. Success does nothing here.
        /// </summary>
        public void Dialer_DialCompletedl2tp(object sender, DialCompletedEventArgs e, string server)
        {
            try
            {
                if (!e.Cancelled)
                {
                    if (e.TimedOut)
                    {
                        main_connect_l2tp(server);
                    }
                    else if (e.Error != null)
                    {
                        main_connect_l2tp(server);
                    }
                    else if (e.Connected)
                    {
                        //в случае успешного соединения
                    }
                }
            }
            catch { Trace.WriteLine("ERROR: 1 (Dialer_DialCompletedl2tp)"); }
        }

        /// <summary>
        /// Wraps a value in double quotes for the openvpn command line after removing every double
        /// quote and backslash, so the value stays one argument and cannot close the quotes early.
        /// null becomes "" and, e.g., proxy"1 becomes "proxy1".
        /// </summary>
        private static string quote_arg(string value)
        {
            return "\"" + (value ?? "").Replace("\"", "").Replace("\\", "") + "\"";
        }

        /// <summary>
        /// Starts openvpn.exe with the given config file name, which resolves against the config
        /// folder. Before that it stops running openvpn processes and writes pass.txt. Output lines
        /// go to Process_OutputDataReceived, and the process is not waited for.
        /// </summary>
        public void main_connection_fu(string server_name)
        {
            try
            {
                // Every process whose name begins with "openvpn" is killed, whoever started it;
                // one that cannot be killed is logged and skipped.
                foreach (System.Diagnostics.Process p in Process.GetProcesses())
                {
                    if (p.ProcessName.StartsWith("openvpn"))
                    {
                        try
                        {
                            p.Kill();
                        }
                        catch { Trace.WriteLine("ERROR: 1 (main_connection_fu)"); }
                    }
                }
            }
            catch { Trace.WriteLine("ERROR: 2 (main_connection_fu)"); }

            try
            {
                try
                {
                    // The old file is deleted first so the FileStream below creates a new file
                    // carrying pass_security.
                    if (System.IO.File.Exists(AppDomain.CurrentDomain.BaseDirectory + "/config/" + "pass.txt"))
                    {
                        System.IO.File.Delete(AppDomain.CurrentDomain.BaseDirectory + "/config/" + "pass.txt");
                    }

                    // Only this account may read the file; disconnect_vpn and closing the window delete it.
                    FileSecurity pass_security = new FileSecurity();
                    // true turns off inheritance and false drops the inherited rules, leaving only
                    // the rule added next.
                    pass_security.SetAccessRuleProtection(true, false);
                    pass_security.AddAccessRule(new FileSystemAccessRule(WindowsIdentity.GetCurrent().User, FileSystemRights.FullControl, AccessControlType.Allow));
                    StreamWriter sw_pass = new StreamWriter(new FileStream(AppDomain.CurrentDomain.BaseDirectory + "/config/" + "pass.txt", FileMode.Create, FileSystemRights.Write, FileShare.None, 4096, FileOptions.None, pass_security));
                    // openvpn's --auth-user-pass file holds the user name on the first line and
                    // the password on the second.
                    sw_pass.WriteLine(this.user_info[0]);
                    sw_pass.WriteLine(this.user_info[1]);
                    sw_pass.Close(); //закрываем и сохраняем 
                }
                catch { Trace.WriteLine("FUUUUUUUUUUUUUUUUUUUUUUUUUUUUUUUUUUUUUUUUUUUUUUUUUUUUUUUUUUUCK"); }

                ProcessStartInfo StartInfo;

                // Windows NT 5.x or any 32-bit Windows selects the build under bin\xp; every other
                // system uses the one in bin.
                if (Environment.OSVersion.Version.Major == 5 || Environment.Is64BitOperatingSystem == false)
                {
                    StartInfo = new ProcessStartInfo(AppDomain.CurrentDomain.BaseDirectory + "\\bin\\xp\\" + "openvpn.exe");
                }
                else
                {
                    StartInfo = new ProcessStartInfo(AppDomain.CurrentDomain.BaseDirectory + "\\bin\\" + "openvpn.exe");
                }


                StartInfo.UseShellExecute = false;
                // Standard output must be redirected for BeginOutputReadLine below; nothing is
                // written to the redirected input here.
                StartInfo.RedirectStandardInput = true;
                StartInfo.RedirectStandardOutput = true;

                Process myProcess = new Process();
                myProcess.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                myProcess.StartInfo = StartInfo;
                myProcess.StartInfo.CreateNoWindow = true;

                string proxy = "";
                // is_proxy with proxy_conf "socks" or "http" adds the matching option; any other
                // proxy_conf adds nothing.
                if (is_proxy == true)
                {
                    if (proxy_conf == "socks")
                    {
                        proxy = " --socks-proxy " + quote_arg(my_proxy_host) + " " + quote_arg(my_proxy_port);
                    }
                    else if (proxy_conf == "http")
                    {
                        proxy = " --http-proxy " + quote_arg(my_proxy_host) + " " + quote_arg(my_proxy_port);
                    }
                }

                // E.g. --config standard.ovpn --auth-user-pass pass.txt --socks-proxy "h" "1080"
                // --service <event> 0. --service makes openvpn exit when the named event is
                // signalled, with 0 as its initial state.
                myProcess.StartInfo.Arguments = "--config " + server_name + " --auth-user-pass pass.txt" + proxy + " --service EvtaNorService 0";

                // Relative names such as the config file and pass.txt are resolved against this
                // working directory.
                myProcess.StartInfo.WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory + "\\config";
                myProcess.StartInfo.Verb = "runas";
                myProcess.Start();


                // The log writer is opened in append mode and the handler attached before
                // BeginOutputReadLine, so the first output line already has somewhere to go.
                openvpn_log_writer = new StreamWriter(AppDomain.CurrentDomain.BaseDirectory + "/bin/log.txt", true);
                myProcess.OutputDataReceived += new System.Diagnostics.DataReceivedEventHandler(Process_OutputDataReceived);
                myProcess.BeginOutputReadLine();

                // This notices only an exit that has happened right after start; later exits are
                // not reported here.
                if (myProcess.HasExited)
                {
                    Trace.WriteLine("OPENVPN EXIT CODE=" + myProcess.ExitCode);
                }
            }
            catch { Trace.WriteLine("ERROR: 3 (main_connection_fu)"); }
        }
    }
}
