/*
 * Sets up the main window of a Windows VPN client. It fills index-aligned tables of server host
 * names, display names, cities, countries and OpenVPN config file names, then wires tray, tab,
 * button, combobox and key events to their handlers and prepares three timers without starting
 * them. Double-clicks on the three server grids read the row's IP, find its position in
 * addresslist and pass it to try_to_connect as a "mode:index" string. The constructor's order
 * matters: saved settings load before the handlers are attached, and the tables fill before any UI
 * thread work begins.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.NetworkInformation;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using ICSharpCode.SharpZipLib.Zip;
using DotRas;
using Microsoft.Win32;
using MahApps.Metro.Controls;
using Hardcodet.Wpf.TaskbarNotification;

namespace zenvatra
{
    /// <summary>
    /// Логика взаимодействия для MainWindow.xaml
    /// </summary>
    public partial class MainWindow : MetroWindow
    {
        /// <summary>
        /// Tray icon taken from the window resource "MyNotifyIcon" in the constructor; left-click
        /// on it goes to hide_or_restore_window.
        /// </summary>
        private TaskbarIcon tb;

        #region vars

        /// <summary>
        /// Starts as true when the window is built.
        /// </summary>
        public bool if_user_sign_in = true;

        /// <summary>
        /// Compile-time constants for the two dial-up entry names; being const, their values are
        /// copied into any assembly that reads them.
        /// </summary>
        public const string EntryName = "EvtaNor";
        public const string l2tpConName = "EvtaNor L2TP";

        /// <summary>
        /// Holds 101 slots; the row handlers find a server by matching the clicked IP against this
        /// array, so an address that is not present gives index -1.
        /// </summary>
        IPAddress[] addresslist = new IPAddress[101];
        string[] countries_list = new string[101];
        string[] cities_list = new string[101];
        string[] flag_url_src_list = new string[101];
        string[] dbl_quad_saveinfo_list = new string[101];
        string[] load_sd_list = new string[101];

        public string dns_records_d = "";

        /// <summary>
        /// Set in the constructor to a moment 12 h 1 min 1 s in the past.
        /// </summary>
        public DateTime last_dns_check;
        public bool login_in_use;

        public bool vpn_reconnect_bool;

        /// <summary>
        /// Handles, completion callbacks and watchers are kept in separate PPTP and L2TP pairs, so
        /// the two protocols are tracked on their own.
        /// </summary>
        private RasHandle handle;
        private RasHandle l2tphandle;
        private EventHandler<DialCompletedEventArgs> pptp_dial_completed;
        private EventHandler<DialCompletedEventArgs> l2tp_dial_completed;
        private RasConnectionWatcher pptp_watcher;
        private RasConnectionWatcher l2tp_watcher;

        public StreamWriter openvpn_log_writer;

        public bool isp_mess_showing = true;
        /// <summary>
        /// Only slots 0 to 20 are filled by all_conf_loading; slot i matches slot i of
        /// all_text_servers_name, towns_vpn_sers_c, countries_vpn_sers_c and the per-server config
        /// file arrays.
        /// </summary>
        public string[] vpn_servers = new string[101]; 
        public string[] vpn_ping = new string[101];
        public string[] user_info = new string[10];
        public string proxy_conf = "";
        /// <summary>
        /// Standard Windows autorun key path; it is relative and names no hive, so the caller picks
        /// the registry root.
        /// </summary>
        public string RUN_LOCATION = @"Software\Microsoft\Windows\CurrentVersion\Run";
        /// <summary>
        /// Two separate dialers, one for each protocol, so each can keep its own state.
        /// </summary>
        public RasDialer dialer = new RasDialer();
        public RasDialer l2tpdialer = new RasDialer();
        /// <summary>
        /// Typed as object and starts as an empty string rather than null.
        /// </summary>
        public object openvpn_conf_connect_sender_for_reconnect = "";
        public string server_name_to_connect_new;

        public string my_proxy_host = "";
        public string my_proxy_port = "";
        public bool is_proxy = false;
        /// <summary>
        /// Fixed at 13 slots.
        /// </summary>
        public string[] cabinet_info_sync = new string[13];
        /// <summary>
        /// Intervals and Tick handlers are set in the constructor; none of the three timers is
        /// started there.
        /// </summary>
        public DispatcherTimer timer1 = new DispatcherTimer();
        public DispatcherTimer timer2 = new DispatcherTimer();
        public DispatcherTimer non_vpnblock_checker = new DispatcherTimer();

        public bool subs_activate_can_connect = true;
        public string block_curr_local_ip = "";
        public string block_curr_gateway_ip = "";
        public string non_vpn_block_interface = "";
        public string def_gateway = "";
        public string def_gateway_loc_ip = "";
        public string ip_serv_to_connect = "";

        /// <summary>
        /// Fixed-size button arrays; the constructor attaches try_to_connect only to slots that are
        /// not null when it runs.
        /// </summary>
        public Button[] all_standart_btns = new Button[120];
        public string[] all_text_servers_name = new string[50];
        public string[] towns_vpn_sers_c = new string[50];
        public string[] countries_vpn_sers_c = new string[50];
        public Button[] all_standart_openvpn_btn_array = new Button[50];
        public Button[] all_pptp_btn_array = new Button[50];
        public Button[] all_l2tp_btn_array = new Button[50];
        public string[] all_conf_files = new string[83];
        /// <summary>
        /// Holds UDP config names in slots 0 to 20 and TCP ones in slots 40 to 60, so for a given
        /// server the TCP name sits 40 slots after the UDP one.
        /// </summary>
        public string[] all_standart_conf_files = new string[80];
        /// <summary>
        /// After all_conf_loading, slots 0 to 20 hold the numbers 0 to 20, each exactly once, in
        /// shuffled order.
        /// </summary>
        public string[] all_index_to_save_routes = new string[50];
        public string[] all_dblvpn_conf_files = new string[80];
        public string[] all_quadvpn_conf_files = new string[80];
        public TimeSpan ost_time;
        public DateTime serv_time;
        public Image ip_image_test;
        /// <summary>
        /// Decides between mode "0" and mode "5" in the standard grid's double-click handler.
        /// </summary>
        public bool openvpn_use_tcp_protocol = false;
        public bool non_vpn_block_use = false;
        #endregion


        /// <summary>
        /// Builds the window, attaches the handlers, shows the loading panel and starts the
        /// background start-up work.
        /// </summary>
        public MainWindow()
        {
            InitializeComponent();
            // Saved settings go into the fields and controls before their change handlers are attached.
            load_nastroiki();
            
            #region tb
            // Example: at 12:00:00 this gives 23:58:59 the day before, so the last check looks
            // older than twelve hours.
            this.last_dns_check = DateTime.Now - new TimeSpan(12, 1, 1);
            // FindResource throws when the key is not found, so the resource must exist in the
            // window or application resources.
            this.tb = (TaskbarIcon)base.FindResource("MyNotifyIcon");
            tb.TrayLeftMouseUp += new RoutedEventHandler(this.hide_or_restore_window);
            // Hooks Closing on the application's main window, not on this instance.
            System.Windows.Application.Current.MainWindow.Closing += new CancelEventHandler(this.MainWindow_Closing);

            #endregion
            horizontal_button_1.Click += new RoutedEventHandler(goto_account);
            horizontal_button_2.Click += new RoutedEventHandler(goto_settings);
            // Both double comboboxes share one handler, and the four quadro comboboxes share
            // another.
            double_combobox_1.SelectionChanged += new SelectionChangedEventHandler(double_combobox_changed);
            double_combobox_2.SelectionChanged += new SelectionChangedEventHandler(double_combobox_changed);
            quadro_combobox_1.SelectionChanged += new SelectionChangedEventHandler(quadro_combobox_changed);
            quadro_combobox_2.SelectionChanged += new SelectionChangedEventHandler(quadro_combobox_changed);
            quadro_combobox_3.SelectionChanged += new SelectionChangedEventHandler(quadro_combobox_changed);
            quadro_combobox_4.SelectionChanged += new SelectionChangedEventHandler(quadro_combobox_changed);
            openvpn_protocol_changer.IsCheckedChanged += new EventHandler(this.openvpn_protocol_change_fu);
            nonvpn_block_changer.IsCheckedChanged += new EventHandler(this.nonvpn_block_change_fu);
            users_account_refresh_button.Click += new RoutedEventHandler(this.update_cabinet);
            main_account_autoextend_checkbox.Click += new RoutedEventHandler(this.auto_re_combox_clicked);
            main_settings_log_open_btn.Click += new RoutedEventHandler(this.open_log_file_fu);
            // Fills the server and config tables before the threads below start.
            this.all_conf_loading();
            // timer1 ticks every second, timer2 every two seconds, and the non-VPN block checker
            // every second.
            this.timer1.Interval = new TimeSpan(0, 0, 1);
            this.timer1.Tick += new EventHandler(this.timer1_Tick);
            
            this.timer2.Interval = new TimeSpan(0, 0, 2);
            this.timer2.Tick += new EventHandler(this.timer2_Tick);

            this.non_vpnblock_checker.Interval = new TimeSpan(0, 0, 1);
            this.non_vpnblock_checker.Tick += new EventHandler(this.non_vpnblock_checker_Tick);
            dbl_connect_btn.Click += new RoutedEventHandler(this.doublevpn_try_connect);
            quad_connect_btn.Click += new RoutedEventHandler(this.quadrovpn_try_connect);
            users_account_signout_btn.Click += new RoutedEventHandler(this.logout);
            user_account_money_add_btn.Click += new RoutedEventHandler(this.dp_client);
            user_account_change_tp_btn.Click += new RoutedEventHandler(this.go_to_change_tp);
            user_account_add_sub_time.Click += new RoutedEventHandler(this.go_to_account_time);
            main_signup_btn.Click += new RoutedEventHandler(this.go_to_registration);
            online_help_btn.MouseUp += new System.Windows.Input.MouseButtonEventHandler(this.support_chat_open);
            // The same try_to_connect handler serves all three protocol arrays; null slots are
            // skipped.
            foreach (Button button in this.all_pptp_btn_array)
            {
                if (button != null)
                {
                    button.Click += new RoutedEventHandler(this.try_to_connect);
                }
            }
            foreach (Button button in this.all_standart_openvpn_btn_array)
            {
                if (button != null)
                {
                    button.Click += new RoutedEventHandler(this.try_to_connect);
                }
            }
            foreach (Button button in this.all_l2tp_btn_array)
            {
                if (button != null)
                {
                    button.Click += new RoutedEventHandler(this.try_to_connect);
                }
            }
            
            this.main_signin_btn.Click += new RoutedEventHandler(this.login_board_login);
            main_settings_save_btn.Click += new RoutedEventHandler(this.save_nastroiki_change);
            // Only the loading panel is visible at first; the tab, login and connector panels stay
            // hidden.
            tab_control_main.Visibility = Visibility.Hidden;
            login_main.Visibility = Visibility.Hidden;
            loading_main.Visibility = Visibility.Visible;
            connector_main.Visibility = Visibility.Hidden;
            // Both sign-in boxes share one key handler, so the key can be pressed in either box.
            main_signin_email_textbox.KeyDown += new System.Windows.Input.KeyEventHandler(this.login_from_enter);
            main_signin_pass_textbox.KeyDown += new System.Windows.Input.KeyEventHandler(this.login_from_enter);
            // Both the double and quadro tab items run the tariff check on mouse up.
            this.doublevpn_tabitem.MouseUp += new System.Windows.Input.MouseButtonEventHandler(this.check_tariff_foropen);
            this.quadrovpn_tabitem.MouseUp += new System.Windows.Input.MouseButtonEventHandler(this.check_tariff_foropen);
            this.lost_pass_btn.MouseUp += new System.Windows.Input.MouseButtonEventHandler(this.go_to_restore_password);
            connector_cancel_btn.Click += new RoutedEventHandler(this.disconnect_vpn);
            non_vpn_block_settings_btn.Click += new RoutedEventHandler(non_vpn_set_network_inerface_windows_open);
            // A new Thread is a foreground thread by default, so it keeps the process alive until
            // start_show returns.
            Thread t = new Thread(start_show);
            t.Start();
            // start_hide runs in addition to start_show, and only when
            // IsThisStartup.isthisstartup_bool is set.
            if (IsThisStartup.isthisstartup_bool)
            {
                Thread t2 = new Thread(start_hide);
                t2.Start();
            }
        }

        #region openvpn_server_row_click

        /// <summary>
        /// Handles a double-click on the standard OpenVPN server grid.
        /// </summary>
        private void Row_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            try
            {
                // Walks up from the clicked element to its row; the result is null for clicks on
                // the header or on empty grid space, and the handler then does nothing.
                DataGridRow row = ItemsControl.ContainerFromElement((DataGrid)sender, e.OriginalSource as DependencyObject) as DataGridRow;
                if (row == null)
                    return;

                // The cells presenter can be missing for a row that is not realized; DataGridTest
                // is scrolled to the row's third column, and the search runs again.
                DataGridCellsPresenter presenter = GetVisualChild<DataGridCellsPresenter>(row);

                if (presenter == null)
                {
                    DataGridTest.ScrollIntoView(row, DataGridTest.Columns[2]);

                    presenter = GetVisualChild<DataGridCellsPresenter>(row);
                }

                // The third cell (index 2) must hold a TextBlock with the IP; a different cell
                // type makes a cast fail and ends in the catch.
                String ip_text = ((TextBlock)((DataGridCell)presenter.ItemContainerGenerator.ContainerFromIndex(2)).Content).Text;
                // IPAddress.Parse throws on malformed text; an address missing from addresslist
                // gives -1, and that value is still passed on.
                int server_index = Array.IndexOf(this.addresslist, IPAddress.Parse(ip_text));
                string mode = "0";
                // Example: with TCP selected and the IP found at slot 3, the call below receives
                // "5:3"; with UDP it gets "0:3".
                if (this.openvpn_use_tcp_protocol) { mode = "5"; }
                this.try_to_connect(mode + ":" + server_index, e);
            }
            catch { }
        }
        #endregion

        #region pptp_server_row_click
        /// <summary>
        /// Handles a double-click on the PPTP grid; the row and cell lookup is the same as in the
        /// standard grid handler.
        /// </summary>
        private void Row_MouseDoubleClick1(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            try
            {
                DataGridRow row = ItemsControl.ContainerFromElement((DataGrid)sender, e.OriginalSource as DependencyObject) as DataGridRow;
                if (row == null)
                    return;

                DataGridCellsPresenter presenter = GetVisualChild<DataGridCellsPresenter>(row);

                if (presenter == null)
                {
                    DataGridTest.ScrollIntoView(row, DataGridTest.Columns[2]);

                    presenter = GetVisualChild<DataGridCellsPresenter>(row);
                }

                // The IP is read from the third cell and looked up in addresslist.
                String ip_text = ((TextBlock)((DataGridCell)presenter.ItemContainerGenerator.ContainerFromIndex(2)).Content).Text;
                int server_index = Array.IndexOf(this.addresslist, IPAddress.Parse(ip_text));
                // Mode "3" marks a PPTP connection; the index part is built the same way
                // as for the standard server grid.
                this.try_to_connect("3:" + server_index, e);
            }
            catch { }
        }
        #endregion

        #region l2tp_server_row_click
        /// <summary>
        /// Handles a double-click on the L2TP grid with the same row and cell lookup.
        /// </summary>
        private void Row_MouseDoubleClick2(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            try
            {
                DataGridRow row = ItemsControl.ContainerFromElement((DataGrid)sender, e.OriginalSource as DependencyObject) as DataGridRow;
                if (row == null)
                    return;
                DataGridCellsPresenter presenter = GetVisualChild<DataGridCellsPresenter>(row);
                if (presenter == null)
                {
                    DataGridTest.ScrollIntoView(row, DataGridTest.Columns[2]);

                    presenter = GetVisualChild<DataGridCellsPresenter>(row);
                }
                String ip_text = ((TextBlock)((DataGridCell)presenter.ItemContainerGenerator.ContainerFromIndex(2)).Content).Text;
                int server_index = Array.IndexOf(this.addresslist, IPAddress.Parse(ip_text));
                // Mode "4" marks an L2TP connection; a failed parse or lookup ends in
                // the empty catch as in the other row handlers.
                this.try_to_connect("4:" + server_index, e);
            }
            catch { }
        }

        #endregion


        /// <summary>
        /// Fills the fixed server tables; each table uses the same index for the same server, from
        /// 0 to 20.
        /// </summary>
        public void all_conf_loading()
        {
            // Stores a fixed reordering of the indexes 0 to 20 as strings.
            this.all_index_to_save_routes[0] = "1";
            this.all_index_to_save_routes[1] = "2";
            this.all_index_to_save_routes[2] = "3";
            this.all_index_to_save_routes[3] = "5";
            this.all_index_to_save_routes[4] = "14";
            this.all_index_to_save_routes[5] = "0";
            this.all_index_to_save_routes[6] = "19";
            this.all_index_to_save_routes[7] = "20";
            this.all_index_to_save_routes[8] = "18";
            this.all_index_to_save_routes[9] = "9";
            this.all_index_to_save_routes[10] = "16";
            this.all_index_to_save_routes[11] = "15";
            this.all_index_to_save_routes[12] = "10";
            this.all_index_to_save_routes[13] = "8";
            this.all_index_to_save_routes[14] = "13";
            this.all_index_to_save_routes[15] = "11";
            this.all_index_to_save_routes[16] = "12";
            this.all_index_to_save_routes[17] = "6";
            this.all_index_to_save_routes[18] = "4";
            this.all_index_to_save_routes[19] = "7";
            this.all_index_to_save_routes[20] = "17";
            // Host names; index i here matches index i in the name, city, country and config
            // tables below.
            this.vpn_servers[0] = "au1.evtanor.com";
            this.vpn_servers[1] = "uk.evtanor.com";
            this.vpn_servers[2] = "ua.evtanor.com";
            this.vpn_servers[3] = "de.evtanor.com";
            this.vpn_servers[4] = "irn.evtanor.com";
            this.vpn_servers[5] = "jp1.evtanor.com";
            this.vpn_servers[6] = "es.evtanor.com";
            this.vpn_servers[7] = "is.evtanor.com";
            this.vpn_servers[8] = "it.evtanor.com";
            this.vpn_servers[9] = "nl.evtanor.com";
            this.vpn_servers[10] = "pa.evtanor.com";
            this.vpn_servers[11] = "ru.evtanor.com";
            this.vpn_servers[12] = "ro.evtanor.com";
            this.vpn_servers[13] = "sg.evtanor.com";
            this.vpn_servers[14] = "usa-ny.evtanor.com";
            this.vpn_servers[15] = "usa-sf.evtanor.com";
            this.vpn_servers[16] = "ca.evtanor.com";
            this.vpn_servers[17] = "fr.evtanor.com";
            this.vpn_servers[18] = "se.evtanor.com";
            this.vpn_servers[19] = "x-fr.evtanor.com";
            this.vpn_servers[20] = "po.evtanor.com";
            // Display names shown to the user, in Russian.
            this.all_text_servers_name[0] = "Австралия";
            this.all_text_servers_name[1] = "Англия";
            this.all_text_servers_name[2] = "Украина";
            this.all_text_servers_name[3] = "Германия";
            this.all_text_servers_name[4] = "Иран";
            this.all_text_servers_name[5] = "Япония";
            this.all_text_servers_name[6] = "Испания";
            this.all_text_servers_name[7] = "Исландия";
            this.all_text_servers_name[8] = "Италия";
            this.all_text_servers_name[9] = "Нидерланды";
            this.all_text_servers_name[10] = "Панама";
            this.all_text_servers_name[11] = "Россия";
            this.all_text_servers_name[12] = "Румыния";
            this.all_text_servers_name[13] = "Сингапур";
            this.all_text_servers_name[14] = "США Нью-Йорк";
            this.all_text_servers_name[15] = "США Сан-Франциско";
            this.all_text_servers_name[16] = "Канада1";
            this.all_text_servers_name[17] = "Франция";
            this.all_text_servers_name[18] = "Швеция";
            this.all_text_servers_name[19] = "Хрумер Франция";
            this.all_text_servers_name[20] = "Хрумер Польша";
            // City per server; slots 17 and 19 hold the same city.
            this.towns_vpn_sers_c[0] = "Сидней";
            this.towns_vpn_sers_c[1] = "Лондон";
            this.towns_vpn_sers_c[2] = "Харьков";
            this.towns_vpn_sers_c[3] = "Берлин";
            this.towns_vpn_sers_c[4] = "Тегеран";
            this.towns_vpn_sers_c[5] = "Токио";
            this.towns_vpn_sers_c[6] = "Мадрид";
            this.towns_vpn_sers_c[7] = "Рейкьявик";
            this.towns_vpn_sers_c[8] = "Рим";
            this.towns_vpn_sers_c[9] = "Амстердам";
            this.towns_vpn_sers_c[10] = "Панама";
            this.towns_vpn_sers_c[11] = "Москва";
            this.towns_vpn_sers_c[12] = "Бухарест";
            this.towns_vpn_sers_c[13] = "Сингапур";
            this.towns_vpn_sers_c[14] = "Нью-Йорк";
            this.towns_vpn_sers_c[15] = "Сан-Франциско";
            this.towns_vpn_sers_c[16] = "Оттава";
            this.towns_vpn_sers_c[17] = "Париж";
            this.towns_vpn_sers_c[18] = "Стокгольм";
            this.towns_vpn_sers_c[19] = "Париж";
            this.towns_vpn_sers_c[20] = "Варшава";
            // Country per server; slots 14 and 15 share a country, as do 17 and 19.
            this.countries_vpn_sers_c[0] = "Австралия";
            this.countries_vpn_sers_c[1] = "Англия";
            this.countries_vpn_sers_c[2] = "Украина";
            this.countries_vpn_sers_c[3] = "Германия";
            this.countries_vpn_sers_c[4] = "Иран";
            this.countries_vpn_sers_c[5] = "Япония";
            this.countries_vpn_sers_c[6] = "Испания";
            this.countries_vpn_sers_c[7] = "Исландия";
            this.countries_vpn_sers_c[8] = "Италия";
            this.countries_vpn_sers_c[9] = "Нидерланды";
            this.countries_vpn_sers_c[10] = "Панама";
            this.countries_vpn_sers_c[11] = "Россия";
            this.countries_vpn_sers_c[12] = "Румыния";
            this.countries_vpn_sers_c[13] = "Сингапур";
            this.countries_vpn_sers_c[14] = "США";
            this.countries_vpn_sers_c[15] = "США";
            this.countries_vpn_sers_c[16] = "Канада";
            this.countries_vpn_sers_c[17] = "Франция";
            this.countries_vpn_sers_c[18] = "Швеция";
            this.countries_vpn_sers_c[19] = "Франция";
            this.countries_vpn_sers_c[20] = "Польша";


            // UDP config names for servers 0 to 20.
            this.all_standart_conf_files[0] = "Australia_Sydney.ovpn";
            this.all_standart_conf_files[1] = "UK.ovpn";
            this.all_standart_conf_files[2] = "Ukraine.ovpn";
            this.all_standart_conf_files[3] = "Germany.ovpn";
            this.all_standart_conf_files[4] = "Iran.ovpn";
            this.all_standart_conf_files[5] = "Japan.ovpn";
            this.all_standart_conf_files[6] = "Spain.ovpn";
            this.all_standart_conf_files[7] = "Iceland.ovpn";
            this.all_standart_conf_files[8] = "Italy.ovpn";
            this.all_standart_conf_files[9] = "Netherlands.ovpn";
            this.all_standart_conf_files[10] = "Panama.ovpn";
            this.all_standart_conf_files[11] = "Russia.ovpn";
            this.all_standart_conf_files[12] = "Romania.ovpn";
            this.all_standart_conf_files[13] = "Singapore.ovpn";
            this.all_standart_conf_files[14] = "USA_NY.ovpn";
            this.all_standart_conf_files[15] = "USA_SF.ovpn";
            this.all_standart_conf_files[16] = "Canada.ovpn";
            this.all_standart_conf_files[17] = "France.ovpn";
            this.all_standart_conf_files[18] = "Sweden.ovpn";
            this.all_standart_conf_files[19] = "XRumer_FR.ovpn";
            this.all_standart_conf_files[20] = "XRumer_PO.ovpn";
            // TCP variants at index + 40; for example, server 3 uses slot 3 for UDP and slot 43
            // for TCP.
            this.all_standart_conf_files[40] = "Australia_TCP_443.ovpn";
            this.all_standart_conf_files[41] = "UK_TCP_443.ovpn";
            this.all_standart_conf_files[42] = "Ukraine_TCP_443.ovpn";
            this.all_standart_conf_files[43] = "Germany_TCP_443.ovpn";
            this.all_standart_conf_files[44] = "Iran_TCP_443.ovpn";
            this.all_standart_conf_files[45] = "Japan_TCP_443.ovpn";
            this.all_standart_conf_files[46] = "Spain_TCP_443.ovpn";
            this.all_standart_conf_files[47] = "Iceland_TCP_443.ovpn";
            this.all_standart_conf_files[48] = "Italy_TCP_443.ovpn";
            this.all_standart_conf_files[49] = "Netherlands_TCP_443.ovpn";
            this.all_standart_conf_files[50] = "Panama_TCP_443.ovpn";
            this.all_standart_conf_files[51] = "Russia_TCP_443.ovpn";
            this.all_standart_conf_files[52] = "Romania_TCP_443.ovpn";
            this.all_standart_conf_files[53] = "Singapore_TCP_443.ovpn";
            this.all_standart_conf_files[54] = "USA_NY_TCP_443.ovpn";
            this.all_standart_conf_files[55] = "USA_SF_TCP_443.ovpn";
            this.all_standart_conf_files[56] = "Canada_TCP_443.ovpn";
            this.all_standart_conf_files[57] = "France_TCP_443.ovpn";
            this.all_standart_conf_files[58] = "Sweden_TCP_443.ovpn";
            this.all_standart_conf_files[59] = "XRumer_FR_TCP_443.ovpn";
            this.all_standart_conf_files[60] = "XRumer_PO_TCP_443.ovpn";





            // Double-hop config names, one per server index.
            this.all_dblvpn_conf_files[0] = "Double_AU.ovpn";
            this.all_dblvpn_conf_files[1] = "Double_UK.ovpn";
            this.all_dblvpn_conf_files[2] = "Double_UA.ovpn";
            this.all_dblvpn_conf_files[3] = "Double_DE.ovpn";
            this.all_dblvpn_conf_files[4] = "Double_IR.ovpn";
            this.all_dblvpn_conf_files[5] = "Double_JP.ovpn";
            this.all_dblvpn_conf_files[6] = "Double_ES.ovpn";
            this.all_dblvpn_conf_files[7] = "Double_IS.ovpn";
            this.all_dblvpn_conf_files[8] = "Double_IT.ovpn";
            this.all_dblvpn_conf_files[9] = "Double_NL.ovpn";
            this.all_dblvpn_conf_files[10] = "Double_PA.ovpn";
            this.all_dblvpn_conf_files[11] = "Double_RU.ovpn";
            this.all_dblvpn_conf_files[12] = "Double_RO.ovpn";
            this.all_dblvpn_conf_files[13] = "Double_SG.ovpn";
            this.all_dblvpn_conf_files[14] = "Double_USA_NY.ovpn";
            this.all_dblvpn_conf_files[15] = "Double_USA_SF.ovpn";
            this.all_dblvpn_conf_files[16] = "Double_CA.ovpn";
            this.all_dblvpn_conf_files[17] = "Double_FR.ovpn";
            this.all_dblvpn_conf_files[18] = "Double_SE.ovpn";
            this.all_dblvpn_conf_files[19] = "Double_XRumer_FR.ovpn";
            this.all_dblvpn_conf_files[20] = "Double_XRumer_PO.ovpn";
            // Quadro config names, one per server index.
            this.all_quadvpn_conf_files[0] = "Quadro_AU.ovpn";
            this.all_quadvpn_conf_files[1] = "Quadro_UK.ovpn";
            this.all_quadvpn_conf_files[2] = "Quadro_UA.ovpn";
            this.all_quadvpn_conf_files[3] = "Quadro_DE.ovpn";
            this.all_quadvpn_conf_files[4] = "Quadro_IR.ovpn";
            this.all_quadvpn_conf_files[5] = "Quadro_JP.ovpn";
            this.all_quadvpn_conf_files[6] = "Quadro_ES.ovpn";
            this.all_quadvpn_conf_files[7] = "Quadro_IS.ovpn";
            this.all_quadvpn_conf_files[8] = "Quadro_IT.ovpn";
            this.all_quadvpn_conf_files[9] = "Quadro_NL.ovpn";
            this.all_quadvpn_conf_files[10] = "Quadro_PA.ovpn";
            this.all_quadvpn_conf_files[11] = "Quadro_RU.ovpn";
            this.all_quadvpn_conf_files[12] = "Quadro_RO.ovpn";
            this.all_quadvpn_conf_files[13] = "Quadro_SG.ovpn";
            this.all_quadvpn_conf_files[14] = "Quadro_USA_NY.ovpn";
            this.all_quadvpn_conf_files[15] = "Quadro_USA_SF.ovpn";
            this.all_quadvpn_conf_files[16] = "Quadro_CA.ovpn";
            this.all_quadvpn_conf_files[17] = "Quadro_FR.ovpn";
            this.all_quadvpn_conf_files[18] = "Quadro_SE.ovpn";
            this.all_quadvpn_conf_files[19] = "Quadro_XRumer_FR.ovpn";
            this.all_quadvpn_conf_files[20] = "Quadro_XRumer_PO.ovpn";
            // Four general config names, separate from the per-server tables.
            this.all_conf_files[0] = "standard.ovpn";
            this.all_conf_files[1] = "double.ovpn";
            this.all_conf_files[2] = "quadro.ovpn";
            this.all_conf_files[3] = "standard_TCP.ovpn";
            // Writes a marker to any attached trace listeners once the tables are filled.
            Trace.WriteLine("LOAD OK");
        }

        #region GetVisualChild
        /// <summary>
        /// Depth-first, pre-order search for the first visual descendant of type T; returns null
        /// when the parent has no children or none match.
        /// </summary>
        public static T GetVisualChild<T>(Visual parent) where T : Visual
        {
            T child = default(T);

            int numVisuals = VisualTreeHelper.GetChildrenCount(parent);
            for (int i = 0; i < numVisuals; i++)
            {
                Visual v = (Visual)VisualTreeHelper.GetChild(parent, i);
                child = v as T;
                if (child == null)
                {
                    // Searches the child's whole subtree before moving on to the next sibling, so
                    // a deep match under an earlier child wins over a later sibling.
                    child = GetVisualChild<T>(v);
                }
                if (child != null)
                {
                    break;
                }
            }
            return child;
        }
        #endregion


        /// <summary>
        /// Opens the password recovery page in the default browser through the shell.
        /// </summary>
        public void go_to_restore_password(object sender, EventArgs e)
        {
            System.Diagnostics.Process.Start("https://vpn-service.example/ru/lost-password/");
            return;
        }
    }
}
