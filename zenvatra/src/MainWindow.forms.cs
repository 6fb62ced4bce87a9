/*
 * Fills and shows the client's window. Server data lives in parallel arrays indexed by server
 * number. check_dns_servers resolves and pings each listed server at most once every 12 hours.
 * main_form_open, which always does its work off the UI thread, turns the reachable servers into
 * grid rows, chain lists and autoconnect items whose selected index or tag is that same server
 * number, which the flag and tooltip code later look up. Panel, timer-driven and tooltip changes
 * go through Dispatcher.Invoke so that worker threads can make them.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using MahApps.Metro.Controls;

namespace zenvatra
{
    /// <summary>
    /// Panels, server tables, flags, tabs, tray and timers of MainWindow.
    /// </summary>
    public partial class MainWindow : MetroWindow
    {
        public const string flags_url = "https://client-portal.example/clients/vpn_client/flags/";

        //--------------------------------------------------------------------- server tables
        /// <summary>
        /// Refills the server tables from DNS and ping when the last check is more than 12 hours
        /// old. Slow: callers run it off the UI thread.
        /// </summary>
        public void check_dns_servers()
        {
            // Serializes refreshes: a second caller waits here, then finds a fresh timestamp and
            // returns without doing the work again.
            lock (addresslist)
            {
                if (DateTime.Now - last_dns_check <= TimeSpan.FromHours(12))
                {
                    return;
                }
                // The servers are the entries before the first null slot in vpn_servers.
                int count = Array.IndexOf(vpn_servers, null);
                // Each iteration writes only its own index of each array, so the parallel writes
                // do not overlap.
                Parallel.For(0, count, i =>
                {
                    countries_list[i] = countries_vpn_sers_c[i];
                    cities_list[i] = towns_vpn_sers_c[i];
                    dbl_quad_saveinfo_list[i] = all_index_to_save_routes[i];
                    // The flag's file name is the first label of the server's host name plus .png.
                    flag_url_src_list[i] = flags_url + vpn_servers[i].Split('.')[0] + ".png";
                    // Cleared first, so a server whose lookup or ping fails stays null, and
                    // main_form_open leaves it out.
                    addresslist[i] = null;
                    try
                    {
                        // Only the first IPv4 address is used; when there is none, addresslist[i]
                        // is null, ping.Send throws, and the catch traces the failure.
                        addresslist[i] = Dns.GetHostAddresses(vpn_servers[i]).FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork);
                        using (Ping ping = new Ping())
                        {
                            PingReply reply = ping.Send(addresslist[i], 2000);
                            // The round trip in milliseconds, or "-" when the 2-second ping does
                            // not succeed.
                            vpn_ping[i] = reply.Status == IPStatus.Success ? reply.RoundtripTime.ToString() : "-";
                        }
                    }
                    catch
                    {
                        Trace.WriteLine("ERROR: 1 (check_dns_servers) " + vpn_servers[i]);
                    }
                });
                // Stamped even when some servers failed, so those servers stay hidden until the
                // next refresh, 12 hours later.
                last_dns_check = DateTime.Now;
            }
        }

        /// <summary>The server index of a connect string "mode:index" or "mode:a-b[-c-d]".</summary>
        public int check_group_serv(string server_name)
        {
            // For "mode:3-7", the part after the colon is "3-7" and its first dash-separated part
            // is "3", giving 3; a string without a colon throws.
            return int.Parse(server_name.Split(':')[1].Split('-')[0]);
        }

        public ImageSource get_new_double_or_quadro_image_on_change(int server_index)
        {
            // A null URL, at an index that check_dns_servers never filled, shows no flag.
            return flag_url_src_list[server_index] == null ? null : new BitmapImage(new Uri(flag_url_src_list[server_index]));
        }

        //--------------------------------------------------------------------- panels
        public void clear_form()
        {
            try
            {
                // Invoke is synchronous, so all five panels are hidden before clear_form returns
                // and before the caller shows the next one; Hidden keeps their layout space.
                foreach (FrameworkElement panel in new FrameworkElement[] { loading_main, login_main, tab_control_main, connector_main, main_login_error_message })
                {
                    panel.Dispatcher.Invoke(new Action(() => { panel.Visibility = Visibility.Hidden; }));
                }
            }
            catch
            {
                Trace.WriteLine("ERROR: 1 (clear_form)");
            }
        }

        public void login_form_open()
        {
            try
            {
                login_main.Dispatcher.Invoke(new Action(() => { login_main.Visibility = Visibility.Visible; }));
            }
            catch
            {
                Trace.WriteLine("ERROR: 1 (login_form_open)");
            }
        }

        /// <summary>
        /// Refreshes the server tables when due, fills the server grids and lists, and shows the
        /// tabs. Called on the UI thread it moves itself to a worker thread.
        /// </summary>
        public void main_form_open()
        {
            // check_dns_servers can block on DNS and on a 2-second ping per server, so on the UI
            // thread the work restarts on a new thread and this call returns at once.
            if (Dispatcher.CheckAccess())
            {
                new Thread(main_form_open).Start();
                return;
            }
            check_dns_servers();
            try
            {
                // Only servers with a resolved address get a row or an autoconnect item; all three
                // grids share the same rows.
                int[] servers = Enumerable.Range(0, Array.IndexOf(vpn_servers, null)).Where(i => addresslist[i] != null).ToArray();
                var rows = servers.Select(i => new { country = countries_list[i], city = cities_list[i], ip = addresslist[i].ToString(), ping = vpn_ping[i] }).ToList();
                string[] names = all_text_servers_name.TakeWhile(name => name != null).ToArray();
                tab_control_main.Dispatcher.Invoke(new Action(() =>
                {
                    DataGridTest.ItemsSource = rows;
                    pptp_datagrid.ItemsSource = rows;
                    l2tp_datagrid.ItemsSource = rows;
                    // SelectedIndex is the server index, so the lists keep the server order.
                    ComboBox[] chain = { double_combobox_1, double_combobox_2, quadro_combobox_1, quadro_combobox_2, quadro_combobox_3, quadro_combobox_4 };
                    // Only lists that are not yet filled are set, so a later refresh keeps the
                    // user's choices.
                    foreach (ComboBox box in chain.Where(box => box.ItemsSource == null))
                    {
                        box.ItemsSource = names;
                        // The default choice comes from the name's last digit: double_combobox_2
                        // selects index 1, and quadro_combobox_4 selects index 3.
                        box.SelectedIndex = int.Parse(box.Name.Substring(box.Name.Length - 1)) - 1;
                    }
                    main_settings_autoconnect_combobox.Items.Clear();
                    // The fixed choices, with Tag "" and "random", come first; each server item's
                    // Tag is its int index.
                    main_settings_autoconnect_combobox.Items.Add(new ComboBoxItem { Content = "Не подключаться", Tag = "" });
                    main_settings_autoconnect_combobox.Items.Add(new ComboBoxItem { Content = "Случайный сервер", Tag = "random" });
                    foreach (int i in servers)
                    {
                        main_settings_autoconnect_combobox.Items.Add(new ComboBoxItem { Content = names[i], Tag = i });
                    }
                    // The saved value is "random", "" or "<mode>:<index>|<name>".
                    string saved = autoconnect_conf.Split('|')[0].Split(':').Last();
                    // No item matches when the saved server is no longer reachable, so nothing is
                    // selected.
                    main_settings_autoconnect_combobox.SelectedItem = main_settings_autoconnect_combobox.Items.Cast<ComboBoxItem>().FirstOrDefault(item => item.Tag.ToString() == saved);
                    tab_control_main.Visibility = Visibility.Visible;
                }));
            }
            catch
            {
                Trace.WriteLine("ERROR: 1 (main_form_open)");
            }
        }

        //--------------------------------------------------------------------- flags beside the chain lists
        public void double_combobox_changed(object sender, SelectionChangedEventArgs e)
        {
            show_flag_beside((ComboBox)sender);
        }

        public void quadro_combobox_changed(object sender, SelectionChangedEventArgs e)
        {
            show_flag_beside((ComboBox)sender);
        }

        /// <summary>Sets the Image beside a chain list (double_image_1 beside double_combobox_1, …).</summary>
        private void show_flag_beside(ComboBox box)
        {
            try
            {
                Image flag = (Image)FindName(box.Name.Replace("combobox", "image"));
                // SelectedIndex is -1 when nothing is selected, and that clears the flag.
                flag.Source = box.SelectedIndex < 0 ? null : get_new_double_or_quadro_image_on_change(box.SelectedIndex);
            }
            catch
            {
                Trace.WriteLine("ERROR: 1 (show_flag_beside)");
            }
        }

        //--------------------------------------------------------------------- tabs
        public void goto_account(object sender, RoutedEventArgs e)
        {
            tab_control_main.SelectedItem = account_tabitem;
            // The account is read on a new thread because cabinet_request blocks on the network;
            // get_cabinet_syn marshals its own UI updates.
            Thread t1 = new Thread(get_cabinet_syn);
            t1.Start();
        }

        public void goto_settings(object sender, RoutedEventArgs e)
        {
            tab_control_main.SelectedItem = settings_tabitem;
        }

        /// <summary>
        /// The double and quadro tabs open only when the cabinet does not say that the tariff
        /// lacks them (cabinet fields 7 and 8).
        /// </summary>
        public void check_tariff_foropen(object sender, MouseButtonEventArgs e)
        {
            // Any sender other than the double tab is treated as the quadro tab.
            bool is_double = sender == doublevpn_tabitem;
            // Only the value "0" refuses; any other value, such as "1", lets the tab open.
            if (cabinet_info_sync[is_double ? 7 : 8] == "0")
            {
                MessageBox.Show("Ваш тариф не включает " + (is_double ? "Double VPN" : "Quadro VPN") + ". Сменить тариф можно в личном кабинете.", "Внимание");
                // Sends the user back to the first tab.
                tab_control_main.SelectedIndex = 0;
            }
        }

        //--------------------------------------------------------------------- connection state
        public void connecting_fail_now()
        {
            try
            {
                connect_main_progressbar.Dispatcher.Invoke(new Action(() => { connect_main_progressbar.Value = 0; }));
                tb.Dispatcher.Invoke(new Action(() => { tb.ToolTipText = "EvtaNor Connector: не подключено"; }));
            }
            catch
            {
                Trace.WriteLine("ERROR: 1 (connecting_fail_now)");
            }
        }

        public void connecting_succesful_now(int server_index)
        {
            try
            {
                connector_cancel_btn.Dispatcher.Invoke(new Action(() =>
                {
                    // Stopped so that its pending tick does not enable the button a second time.
                    timer2.Stop();
                    connector_cancel_btn.IsEnabled = true;
                }));
                // The country and city come from the tables that check_dns_servers filled for this
                // index.
                tb.Dispatcher.Invoke(new Action(() => { tb.ToolTipText = "EvtaNor Connector: подключено (" + countries_list[server_index] + ", " + cities_list[server_index] + ")"; }));
            }
            catch
            {
                Trace.WriteLine("ERROR: 1 (connecting_succesful_now)");
            }
        }

        //--------------------------------------------------------------------- timers
        /// <summary>Counts the subscription's time left down, each second; get_cabinet_syn starts it.</summary>
        public void timer1_Tick(object sender, EventArgs e)
        {
            ost_time -= TimeSpan.FromSeconds(1);
            // At zero the time is clamped, connecting is refused and the countdown stops.
            if (ost_time <= TimeSpan.Zero)
            {
                ost_time = TimeSpan.Zero;
                subs_activate_can_connect = false;
                timer1.Stop();
            }
            // Days are shown separately because hh holds only the hours within a day: 90061
            // seconds shows as 1 day and 01:01:01.
            account_time_left_text.Dispatcher.Invoke(new Action(() => { account_time_left_text.Text = ost_time.Days + " д. " + ost_time.ToString(@"hh\:mm\:ss"); }));
        }

        /// <summary>Gives the cancel button back two seconds after try_co_connect_th took it.</summary>
        public void timer2_Tick(object sender, EventArgs e)
        {
            connector_cancel_btn.Dispatcher.Invoke(new Action(() => { connector_cancel_btn.IsEnabled = true; }));
            timer2.Stop();
        }

        //--------------------------------------------------------------------- tray and closing
        public void hide_or_restore_window(object sender, RoutedEventArgs e)
        {
            if (Visibility == Visibility.Visible)
            {
                Hide();
            }
            else
            {
                // Showing the window also sets it to Normal, so a minimized window comes back
                // restored, and Activate brings it to the front.
                Show();
                WindowState = WindowState.Normal;
                Activate();
            }
        }

        public void MainWindow_Closing(object sender, CancelEventArgs e)
        {
            // Both tunnel kinds are disconnected, whichever is in use; the route block is lifted
            // only when it was applied.
            openvpn_disconnect_main_f();
            pptp_disconnect_main_f();
            if (non_vpn_block_use)
            {
                un_block_non_vpn();
            }
            try
            {
                // File.Delete does not throw when the file is absent; the catch covers other
                // failures.
                System.IO.File.Delete(AppDomain.CurrentDomain.BaseDirectory + "/config/pass.txt");
            }
            catch
            {
                Trace.WriteLine("ERROR: 1 (MainWindow_Closing)");
            }
            // Disposing the icon removes it from the tray once everything else is torn down.
            tb.Dispose();
        }

        //--------------------------------------------------------------------- portal pages
        public void go_to_registration(object sender, EventArgs e)
        {
            // Process.Start with a URL opens it in the default browser, as do the portal-page
            // handlers below.
            Process.Start("https://vpn-service.example/ru/registration/");
        }

        public void support_chat_open(object sender, EventArgs e)
        {
            Process.Start("https://vpn-service.example/ru/support-chat/");
        }

        public void dp_client(object sender, EventArgs e)
        {
            Process.Start("https://client-portal.example/ru/account/balance/");
        }

        public void go_to_change_tp(object sender, EventArgs e)
        {
            Process.Start("https://client-portal.example/ru/account/tariff/");
        }

        public void go_to_account_time(object sender, EventArgs e)
        {
            Process.Start("https://client-portal.example/ru/account/subscription/");
        }
    }
}
