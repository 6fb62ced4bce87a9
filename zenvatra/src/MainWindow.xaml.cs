/*
 * Handles the main window's account and connection actions: turning account auto-extension on or
 * off, refreshing the account view, logging out, starting chained double or quad connections,
 * disconnecting, and the startup login flow. Each server request is signed the same way: the MD5
 * hex of the stored password and an MD5 hex check value over login, password hash and a salt
 * string. If the direct request throws, it is retried once through a fixed proxy. Disconnecting
 * removes split routes, then hands the OpenVPN and RAS teardown to background threads. State
 * shared across these methods includes user_info, block_curr_local_ip, block_curr_gateway_ip,
 * def_gateway, vpn_reconnect_bool and login_in_use.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Linq.Expressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.ServiceProcess;
using System.Net;
using System.Threading;
using System.Diagnostics;
using System.Net.Sockets;
using System.Security.Principal;
using System.Security.Cryptography;
using System.Net.NetworkInformation;
using Hardcodet.Wpf.TaskbarNotification;
using DotRas;
using MahApps.Metro.Controls;
using Microsoft.Win32;

namespace zenvatra
{
    public partial class MainWindow : MetroWindow
    {
        /// <summary>
        /// Sends an enable or disable command for account auto-extension, chosen by the checkbox
        /// state, then starts a background refresh of the account data.
        /// </summary>
        public void auto_re_combox_clicked(Object sender, EventArgs e)
        {

            // IsChecked is a nullable bool, so a null state is treated as unchecked and takes the
            // disable branch.
            if (main_account_autoextend_checkbox.IsChecked == true)
            {
                try
                {
                    WebClient wb = new WebClient();
                    wb.Headers.Add("User-Agent", "evtanor");
                    wb.Headers["Content-type"] = "application/x-www-form-urlencoded";

                    MD5 md5 = MD5.Create();
                    // user_info[1] holds the password and user_info[0] the login. Encoding.Default
                    // is the system ANSI code page, so non-ASCII passwords hash to bytes that
                    // depend on the machine's locale.
                    byte[] hash_pass = md5.ComputeHash(Encoding.Default.GetBytes(user_info[1]));
                    StringBuilder sb = new StringBuilder();
                    for (int i = 0; i < hash_pass.Length; ++i)
                    {
                        // "x2" writes each byte as two lowercase hex digits, so the 16-byte MD5
                        // becomes a 32-character string.
                        sb.Append(hash_pass[i].ToString("x2"));
                    }
                    string str_temp_pass = sb.ToString();
                    // The check value is the MD5 hex of login, then password hex, then the salt.
                    // For login "a" the hashed text is "a" followed by 32 hex characters and then
                    // the salt string.
                    byte[] hash = md5.ComputeHash(Encoding.Default.GetBytes(user_info[0] + sb.ToString() + "CLIENT_CHECK_SALT_PLACEHOLDER"));
                    StringBuilder sbb = new StringBuilder();
                    for (int j = 0; j < hash.Length; ++j)
                    {
                        sbb.Append(hash[j].ToString("x2"));
                    }
                    string str_temp_hash = sbb.ToString();

                    try
                    {
                        // The password goes out only as its hex digest. Only the login needs
                        // escaping, because both hex strings are URL-safe. The response is read
                        // but not used.
                        string result = wb.UploadString("https://client-portal.example/clients/vpn_client/cabinet", "apro_login=" + Uri.EscapeDataString(user_info[0]) + "&apro_pass=" + str_temp_pass + "&apro_check=" + str_temp_hash + "&cmd=auto_ex_enable");
                    }
                    catch
                    {
                        // Runs only when the direct request threw. The true argument makes the
                        // proxy bypass local addresses. If this retry also throws, the outer catch
                        // logs it.
                        WebProxy proxy = new WebProxy("203.0.113.10:7199", true);
                        proxy.Credentials = new NetworkCredential("PROXY_USER_PLACEHOLDER", "PROXY_PASSWORD_PLACEHOLDER");
                        wb.Proxy = proxy;
                        wb.Headers.Add("User-Agent", "evtanor");
                        wb.Headers["Content-type"] = "application/x-www-form-urlencoded";
                        string result = wb.UploadString("https://client-portal.example/clients/vpn_client/cabinet", "apro_login=" + Uri.EscapeDataString(user_info[0]) + "&apro_pass=" + str_temp_pass + "&apro_check=" + str_temp_hash + "&cmd=auto_ex_enable");
                    }
                }
                catch
                {
                    Trace.WriteLine("ERROR: 1 (auto_re_combox_clicked)");
                }
            }
            else
            {
                // Mirror of the enable branch, sending cmd=auto_ex_disable with the same signing
                // and the same proxy retry.
                try
                {
                    WebClient wb = new WebClient();
                    wb.Headers.Add("User-Agent", "evtanor");
                    wb.Headers["Content-type"] = "application/x-www-form-urlencoded";

                    MD5 md5 = MD5.Create();
                    byte[] hash_pass = md5.ComputeHash(Encoding.Default.GetBytes(user_info[1]));
                    StringBuilder sb = new StringBuilder();
                    for (int i = 0; i < hash_pass.Length; ++i)
                    {
                        sb.Append(hash_pass[i].ToString("x2"));
                    }
                    string str_temp_pass = sb.ToString();
                    byte[] hash = md5.ComputeHash(Encoding.Default.GetBytes(user_info[0] + sb.ToString() + "CLIENT_CHECK_SALT_PLACEHOLDER"));
                    StringBuilder sbb = new StringBuilder();
                    for (int j = 0; j < hash.Length; ++j)
                    {
                        sbb.Append(hash[j].ToString("x2"));
                    }
                    string str_temp_hash = sbb.ToString();

                    try
                    {
                        string result = wb.UploadString("https://client-portal.example/clients/vpn_client/cabinet", "apro_login=" + Uri.EscapeDataString(user_info[0]) + "&apro_pass=" + str_temp_pass + "&apro_check=" + str_temp_hash + "&cmd=auto_ex_disable");
                    }
                    catch
                    {
                        WebProxy proxy = new WebProxy("203.0.113.10:7199", true);
                        proxy.Credentials = new NetworkCredential("PROXY_USER_PLACEHOLDER", "PROXY_PASSWORD_PLACEHOLDER");
                        wb.Proxy = proxy;
                        wb.Headers.Add("User-Agent", "evtanor");
                        wb.Headers["Content-type"] = "application/x-www-form-urlencoded";
                        string result = wb.UploadString("https://client-portal.example/clients/vpn_client/cabinet", "apro_login=" + Uri.EscapeDataString(user_info[0]) + "&apro_pass=" + str_temp_pass + "&apro_check=" + str_temp_hash + "&cmd=auto_ex_disable");
                    }
                }
                catch
                {
                    Trace.WriteLine("ERROR: 2 (auto_re_combox_clicked)");
                }
            }

            // The account refresh runs whether or not either request succeeded, so the view
            // reflects the server's current state.
            Thread t1 = new Thread(get_cabinet_syn);
            t1.Start();
        }

        // ОБНОВИТЬ КАБИНЕТ
        public void update_cabinet(Object sender, EventArgs e)
        {
            try
            {
                // Hides the refresh button and shows the spinner before the worker starts.
                // Dispatcher.Invoke keeps this correct even when the handler is not on the UI
                // thread.
                users_account_refresh_button.Dispatcher.Invoke(new Action(() => { users_account_refresh_button.Visibility = System.Windows.Visibility.Hidden; }));
                main_account_refresh_loading.Dispatcher.Invoke((Action)(() => { main_account_refresh_loading.Visibility = Visibility.Visible; }));
                // The refresh runs on its own thread so the window stays responsive during the
                // network call.
                Thread t1 = new Thread(update_cabinet_fu);
                t1.Start();
            }
            catch
            {
                Trace.WriteLine("ERROR: (update_cabinet)");
            }
        }

        public void update_cabinet_fu()
        {
            try
            {
                // get_cabinet_syn runs synchronously on this worker thread. The button and spinner
                // are restored only after it returns. If it throws, the catch skips both restore
                // steps.
                get_cabinet_syn();
                users_account_refresh_button.Dispatcher.Invoke(new Action(() => { users_account_refresh_button.Visibility = System.Windows.Visibility.Visible; }));
                main_account_refresh_loading.Dispatcher.Invoke((Action)(() => { main_account_refresh_loading.Visibility = Visibility.Hidden; }));
            }
            catch
            {
                Trace.WriteLine("ERROR: (update_cabinet_fu)");
            }
        }

        // ВЫХОД ИЗ УЧЕТКИ
        public void logout(Object sender, EventArgs e)
        {
            try
            {
                // The two deletions share one try. If the Login key is missing or has subkeys,
                // DeleteSubKey throws and the Config key is left in place.
                Microsoft.Win32.Registry.CurrentUser.DeleteSubKey("SOFTWARE\\\\EvtaNor Connector\\\\Login");
                Microsoft.Win32.Registry.CurrentUser.DeleteSubKey("SOFTWARE\\\\EvtaNor Connector\\\\Config");
            }
            catch
            {
                Trace.WriteLine("ERROR: 1 (logout)");
            }

            try
            {
                // check_xml_create decides which task-removal routine runs: XML-based task
                // deletion or the alternative xp_delete_task.
                if (check_xml_create() == true)
                {
                    this.delete_all_task_xml();
                }
                else
                {
                    xp_delete_task();
                }
            }
            catch
            {
                Trace.WriteLine("ERROR: 2 (logout)");
            }

            // Clearing login_in_use before opening the login form marks the session as ended,
            // whatever happened to the registry or the tasks.
            this.login_in_use = false;
            clear_form();
            login_form_open();
        }
        // CONNECTIONS

        // ЧЕТВЕРНУХА
        public void quadrovpn_try_connect(Object sender, EventArgs e)
        {

            try
            {
                // SelectedIndex is -1 when nothing is selected. It flows through as "-1" into both
                // the saved route and the connection id.
                string first_serv = quadro_combobox_1.SelectedIndex.ToString();
                string fourth_serv = quadro_combobox_4.SelectedIndex.ToString();
                string third_serv = quadro_combobox_3.SelectedIndex.ToString();
                string second_serv = quadro_combobox_2.SelectedIndex.ToString();
                // Note the argument order: first, fourth, 4, third, second. The saved value
                // therefore becomes "fourth-third-second" under the key chosen by the first
                // server's index.
                save_dbl_or_quad_serv_to_main(first_serv, fourth_serv, 4, third_serv, second_serv);

                // Builds the quad connection id. Indices 0, 3, 1 and 2 give "2:0-3-1-2". The save
                // has already run and swallows its own errors, so a failed save does not block
                // connecting.
                try_to_connect("2:" + int.Parse(first_serv) + "-" + int.Parse(second_serv) + "-" + int.Parse(third_serv) + "-" + int.Parse(fourth_serv), e);
            }
            catch
            {
                Trace.WriteLine("ERROR: (quadrovpn_try_connect)");
            }
        }
        // ДВОЙНИХ ВПН
        public void doublevpn_try_connect(Object sender, EventArgs e)
        {
            try
            {
                // Same pattern as the quad handler with two hops. Indices 0 and 3 save "3" under
                // the first server's key and connect as "1:0-3".
                string first_serv = double_combobox_1.SelectedIndex.ToString();
                string second_serv = double_combobox_2.SelectedIndex.ToString();
                save_dbl_or_quad_serv_to_main(first_serv, second_serv, 2);

                try_to_connect("1:" + int.Parse(first_serv) + "-" + int.Parse(second_serv), e);
            }
            catch
            {
                Trace.WriteLine("ERROR: (doublevpn_try_connect)");
            }
        }

        // ПЕРЕДАЧА ИНФЫ ДЛЯ ДВОЙНОГО И ЧЕТВЕРНОГО ПОДКЛЮЧЕНИЯ

        public void save_dbl_or_quad_serv_to_main(string serv_to_save, string sec_serv, int method, string next_serv = "0", string last_serv = "0")
        {
            // Only method values 2 and 4 send anything. Any other value returns without a request.
            try
            {
                WebClient wb = new WebClient();
                wb.Headers.Add("User-Agent", "evtanor");
                string send_str = "";

                if (method == 2)
                {
                    // dbl_quad_saveinfo_list maps the first server's index to the query key. An
                    // index of -1 or out of range throws, and the outer catch logs it. The value
                    // part is not escaped, but it is built only from indices.
                    send_str = dbl_quad_saveinfo_list[int.Parse(serv_to_save)] + "=" + sec_serv;
                    MD5 md5 = MD5.Create();
                    byte[] hash_pass = md5.ComputeHash(Encoding.Default.GetBytes(user_info[1]));
                    StringBuilder sb = new StringBuilder();
                    for (int i = 0; i < hash_pass.Length; ++i)
                    {
                        sb.Append(hash_pass[i].ToString("x2"));
                    }
                    string str_temp_pass = sb.ToString();
                    byte[] hash = md5.ComputeHash(Encoding.Default.GetBytes(user_info[0] + sb.ToString() + "CLIENT_CHECK_SALT_PLACEHOLDER"));
                    StringBuilder sbb = new StringBuilder();
                    for (int j = 0; j < hash.Length; ++j)
                    {
                        sbb.Append(hash[j].ToString("x2"));
                    }
                    string str_temp_hash = sbb.ToString();
                    try
                    {
                        // A GET to the double-route endpoint, signed the same way as the account
                        // requests. The proxy retry below repeats the identical URL.
                        wb.DownloadString("https://client-portal.example/clients/vpn_client/dbl_save_route" + "?user=" + Uri.EscapeDataString(user_info[0]) + "&pass=" + str_temp_pass + "&apro_check=" + str_temp_hash + "&" + send_str);
                    }
                    catch
                    {
                        WebProxy proxy = new WebProxy("203.0.113.10:7199", true);
                        proxy.Credentials = new NetworkCredential("PROXY_USER_PLACEHOLDER", "PROXY_PASSWORD_PLACEHOLDER");
                        wb.Proxy = proxy;
                        wb.DownloadString("https://client-portal.example/clients/vpn_client/dbl_save_route" + "?user=" + Uri.EscapeDataString(user_info[0]) + "&pass=" + str_temp_pass + "&apro_check=" + str_temp_hash + "&" + send_str);
                    }
                }

                if (method == 4)
                {
                    // The quad value joins three indices with dashes, e.g. "3-1-2", under the key
                    // for the first server.
                    send_str = dbl_quad_saveinfo_list[int.Parse(serv_to_save)] + "=" + sec_serv + "-" + next_serv + "-" + last_serv;
                    MD5 md5 = MD5.Create();
                    byte[] hash_pass = md5.ComputeHash(Encoding.Default.GetBytes(user_info[1]));
                    StringBuilder sb = new StringBuilder();
                    for (int i = 0; i < hash_pass.Length; ++i)
                    {
                        sb.Append(hash_pass[i].ToString("x2"));
                    }
                    string str_temp_pass = sb.ToString();
                    byte[] hash = md5.ComputeHash(Encoding.Default.GetBytes(user_info[0] + sb.ToString() + "CLIENT_CHECK_SALT_PLACEHOLDER"));
                    StringBuilder sbb = new StringBuilder();
                    for (int j = 0; j < hash.Length; ++j)
                    {
                        sbb.Append(hash[j].ToString("x2"));
                    }
                    string str_temp_hash = sbb.ToString();
                    try
                    {
                        // A GET to the quad-route endpoint, with a single retry through the proxy
                        // when the direct call throws.
                        wb.DownloadString("https://client-portal.example/clients/vpn_client/quad_save_route" + "?user=" + Uri.EscapeDataString(user_info[0]) + "&pass=" + str_temp_pass + "&apro_check=" + str_temp_hash + "&" + send_str);
                    }
                    catch
                    {
                        WebProxy proxy = new WebProxy("203.0.113.10:7199", true);
                        proxy.Credentials = new NetworkCredential("PROXY_USER_PLACEHOLDER", "PROXY_PASSWORD_PLACEHOLDER");
                        wb.Proxy = proxy;
                        wb.DownloadString("https://client-portal.example/clients/vpn_client/quad_save_route" + "?user=" + Uri.EscapeDataString(user_info[0]) + "&pass=" + str_temp_pass + "&apro_check=" + str_temp_hash + "&" + send_str);
                    }
                }
            }
            catch
            {
                Trace.WriteLine("ERROR: (save_dbl_or_quad_serv_to_main)");
            }
        }
        // ДИСКОНЕКТ
        public void disconnect_vpn(Object sender, EventArgs e)
        {
            try
            {
                IPAddress gateway_check;
                // Route removal runs only when both stored addresses are non-empty and the gateway
                // string parses as an IP address. This keeps arbitrary text out of the command
                // line.
                if (block_curr_local_ip != "" && block_curr_gateway_ip != "" && IPAddress.TryParse(block_curr_gateway_ip, out gateway_check))
                {
                    Process iProcess = new Process();
                    ProcessStartInfo proc = new ProcessStartInfo();
                    proc.RedirectStandardInput = true;
                    proc.RedirectStandardOutput = true;
                    proc.UseShellExecute = false;
                    proc.FileName = "cmd.exe";
                    iProcess.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                    iProcess.StartInfo = proc;
                    iProcess.StartInfo.CreateNoWindow = true;
                    iProcess.StartInfo.Arguments = "/C route delete 0.0.0.0 mask 128.0.0.0 " + block_curr_gateway_ip + " && route delete 128.0.0.0 mask 128.0.0.0 " + block_curr_gateway_ip;
                    iProcess.StartInfo.Verb = "runas";
                    // The process is started and disposed without waiting, so route removal may
                    // still be running when the rest of the disconnect proceeds.
                    iProcess.Start();
                    iProcess.Dispose();
                }
            }
            catch
            {

            }
            // Both stored addresses are cleared even if route removal was skipped or failed, so a
            // later disconnect will not retry it.
            block_curr_local_ip = "";
            block_curr_gateway_ip = "";
            // The cancel button always forces a full disconnect by clearing the reconnect flag
            // before the branch below is chosen.
            if (sender == connector_cancel_btn)
            {
                vpn_reconnect_bool = false;
            }
            // The two branches differ only in that this one stops the non-VPN block timer and
            // clears def_gateway. The reconnect branch keeps both for the next attempt.
            if (vpn_reconnect_bool != true)
            {
                if (non_vpn_block_use == true)
                {
                    // The timer is stopped only when the non-VPN block feature is in use, since it
                    // is presumably not running otherwise.
                    non_vpnblock_checker.Stop();
                }
                try
                {
                    connect_main_progressbar.Dispatcher.Invoke(new Action(() => { connect_main_progressbar.IsIndeterminate = false; }));
                    connect_main_progressbar.Dispatcher.Invoke(new Action(() => { connect_main_progressbar.Value = 0; }));
                    def_gateway = "";
                }
                catch
                {
                    Trace.WriteLine("ERROR: 1 (disconnect_vpn)");
                }
                // OPENVPN ДИСКОННЕКТ
                try
                {
                    // OpenVPN shutdown is not awaited. The log writer is closed and the password
                    // file deleted while that thread may still be running.
                    Thread t1 = new Thread(openvpn_disconnect_main_f);
                    t1.Start();
                }
                catch
                {
                    Trace.WriteLine("ERROR: 2 (disconnect_vpn)");
                }
                try
                {
                    // Close and Delete share one try, so if closing the writer throws, pass.txt is
                    // not deleted. File.Delete does not throw when the file is already gone.
                    openvpn_log_writer.Close();
                    System.IO.File.Delete(AppDomain.CurrentDomain.BaseDirectory + @"/config/pass.txt");
                }
                catch
                {
                    Trace.WriteLine("ERROR: 3 (disconnect_vpn)");
                }

                // СТОРОННИЙ ДИСКОННЕКТ
                try
                {
                    // PPTP and L2TP teardown runs on a separate thread, independent of the OpenVPN
                    // one.
                    Thread t1 = new Thread(pptp_disconnect_main_f);
                    t1.Start();
                }
                catch
                {
                    Trace.WriteLine("ERROR: 4 (disconnect_vpn)");
                }
                // The main form is shown right away, without waiting for either teardown thread.
                clear_form();
                main_form_open();
            }
            else
            {
                try
                {
                    // Reconnect path: resets the progress bar but leaves def_gateway and the
                    // non-VPN timer untouched for the next connection attempt.
                    connect_main_progressbar.Dispatcher.Invoke(new Action(() => { connect_main_progressbar.IsIndeterminate = false; }));
                    connect_main_progressbar.Dispatcher.Invoke(new Action(() => { connect_main_progressbar.Value = 0; }));
                }
                catch
                {
                    Trace.WriteLine("ERROR: 5 (disconnect_vpn)");
                }
                // OPENVPN ДИСКОННЕКТ
                try
                {
                    Thread t1 = new Thread(openvpn_disconnect_main_f);
                    t1.Start();
                }
                catch
                {
                    Trace.WriteLine("ERROR: 6 (disconnect_vpn)");
                }
                try
                {
                    openvpn_log_writer.Close();
                    System.IO.File.Delete(AppDomain.CurrentDomain.BaseDirectory + @"/config/pass.txt");
                }
                catch
                {
                    Trace.WriteLine("ERROR: 7 (disconnect_vpn)");
                }
                // СТОРОННИЙ ДИСКОННЕКТ
                try
                {
                    Thread t1 = new Thread(pptp_disconnect_main_f);
                    t1.Start();
                }
                catch
                {
                    Trace.WriteLine("ERROR: 8 (disconnect_vpn)");
                }
                clear_form();
                main_form_open();
            }
        }
        /// <summary>
        /// Tears down both RAS dialers in turn. An in-progress dial is cancelled; otherwise the
        /// active connection with the stored handle is hung up.
        /// </summary>
        public void pptp_disconnect_main_f()
        {
            try
            {
                // While a dial is still in progress there is no active connection to hang up yet,
                // so the dial itself is cancelled.
                if (dialer.IsBusy)
                {
                    dialer.DialAsyncCancel();
                }
                else
                {
                    RasConnection tmp_connection = null;
                    // Active connections are matched by the handle stored from the earlier dial.
                    // The first match is taken, and no match means nothing to hang up.
                    foreach (RasConnection connection in RasConnection.GetActiveConnections())
                    {
                        if (connection.Handle == handle)
                        {
                            tmp_connection = connection;
                            break;
                        }
                    }
                    if (tmp_connection != null)
                    {
                        tmp_connection.HangUp();
                    }
                }
            }
            catch
            {
                Trace.WriteLine("ERROR: 1 (pptp_disconnect_main_f)");
            }

            // L2TP is in its own try so that its teardown still runs when the PPTP part throws.
            try
            {
                if (l2tpdialer.IsBusy)
                {
                    l2tpdialer.DialAsyncCancel();
                }
                else
                {
                    RasConnection tmp_connection = null;
                    foreach (RasConnection connection in RasConnection.GetActiveConnections())
                    {
                        if (connection.Handle == l2tphandle)
                        {
                            tmp_connection = connection;
                            break;
                        }
                    }
                    if (tmp_connection != null)
                    {
                        tmp_connection.HangUp();
                    }
                }
            }
            catch
            {
                Trace.WriteLine("ERROR: 2 (pptp_disconnect_main_f)");
            }
        }
        public void openvpn_disconnect_main_f()
        {
            try
            {
                // OpenExisting throws when no event with this name exists. In that case the whole
                // method falls to the outer catch, and the process-kill loop below does not run.
                EventWaitHandle wh4 = EventWaitHandle.OpenExisting("EvtaNorService");
                wh4.Set();
                // The event stays set for about half a second, giving whatever waits on it time to
                // observe the signal before Reset clears it.
                Thread.Sleep(500);
                wh4.Reset();
                wh4.Close();
                // Every process whose name starts with "openvpn" is killed, not only ones this
                // client started.
                foreach (Process myProc in Process.GetProcesses())
                {
                    if (myProc.ProcessName.StartsWith("openvpn"))
                    {
                        try
                        {
                            // Kill can fail, for example when access is denied or the process
                            // already exited. The per-process catch keeps the loop going.
                            myProc.Kill();
                        }
                        catch
                        {
                            Trace.WriteLine("ERROR: 1 (openvpn_disconnect_main_f)");
                        }
                    }
                }
            }
            catch
            {
                Trace.WriteLine("ERROR: 2 (openvpn_disconnect_main_f)");
            }
        }

        // START_HIDE  START_SHOW

        public void start_hide()
        {
            // проверить обновления
            if (check_new_version() == true)
            {
                // Update check and download happen before any login handling, on both startup
                // paths.
                download_new_version();
            }

            // проверить файл логин/пароль
            if (check_login_file() == true)
            {
                // проверить валидность старых логина/пароля
                read_login_pass_from_login_file();
                // check_login returns a status string. Both "ok" and "podpiska_end" let the user
                // into the main form; every other value sends them back to the login form.
                string auth_login_status = check_login(user_info[0], user_info[1]);
                if (auth_login_status == "ok" || auth_login_status == "podpiska_end")
                {
                    login_in_use = true;
                    clear_form();
                    check_config_files();
                    main_form_open();
                    // автоподключение
                    try
                    {
                        // OpenSubKey returns null when the Config key is missing. The resulting
                        // exception is caught below, which simply skips autoconnect.
                        RegistryKey reg = Microsoft.Win32.Registry.CurrentUser.OpenSubKey("SOFTWARE\\\\EvtaNor Connector\\\\Config");
                        string autoconnect_type = (string)reg.GetValue("autoconnect");
                        // Autoconnect needs autostart set to "true" and a status other than
                        // "podpiska_end". An ended subscription still reaches the main form but
                        // never connects automatically.
                        if ((string)reg.GetValue("autostart") == "true" && auth_login_status != "podpiska_end")
                        {
                            if (autoconnect_type == "random")
                            {
                                Random randNum = new Random();
                                // Next(0, 20) yields 0 through 19, so the random id ranges from
                                // "0:0" to "0:19".
                                string server_number = randNum.Next(0, 20).ToString();
                                string serv_name = "0:" + server_number;

                                EventArgs ee = new EventArgs();
                                try_to_connect(serv_name, ee);
                            }
                            else if (autoconnect_type != "")
                            {
                                // Only the text before the first '|' is used as the connection id,
                                // e.g. "1:0-3|x" connects as "1:0-3". An empty value skips
                                // autoconnect.
                                string serv_name = autoconnect_type.Split('|')[0];
                                EventArgs ee = new EventArgs();

                                try_to_connect(serv_name, ee);
                            }
                        }
                        // If anything above throws, Close is skipped and the key is left open.
                        reg.Close();
                    }
                    catch
                    {
                        Trace.WriteLine("ERROR: 1 (start_hide)");
                    }

                }
                else if (auth_login_status == "login_not_mail")
                {
                    login_in_use = false;
                    clear_form();
                    login_form_open();
                    main_login_error_message.Dispatcher.Invoke(new Action(() => { main_login_error_message.Visibility = System.Windows.Visibility.Visible; }));
                    // The message tells the user to change their login to their e-mail address in
                    // the web account. The same account page is then opened in the default
                    // browser.
                    MessageBox.Show("Для продолжения работы в новом клиенте, вам необходимо изменить свой Логи на свой E-mail.\nДля этого войдите в свой Кабинет, на сайте https://client-portal.example/ru/account/");
                    System.Diagnostics.Process.Start("https://client-portal.example/ru/account/");
                }
                else if (auth_login_status == "bad")
                {
                    login_in_use = false;
                    clear_form();
                    login_form_open();
                    main_login_error_message.Dispatcher.Invoke(new Action(() => { main_login_error_message.Visibility = System.Windows.Visibility.Visible; }));
                }
                else
                {
                    // Any status not handled above is treated like "bad", showing the login form
                    // with the error message.
                    login_in_use = false;
                    clear_form();
                    login_form_open();
                    main_login_error_message.Dispatcher.Invoke(new Action(() => { main_login_error_message.Visibility = System.Windows.Visibility.Visible; }));
                }
            }
            else
            {
                clear_form();
                login_form_open();
            }
        }
        /// <summary>
        /// Same flow as start_hide, except that it never autoconnects after a successful login.
        /// </summary>
        public void start_show()
        {
            // проверить обновления
            if (check_new_version() == true)
            {
                download_new_version();
            }

            // проверить файл логин/пароль
            if (check_login_file() == true)
            {
                // проверить валидность старых логина/пароля
                read_login_pass_from_login_file();
                string auth_login_status = check_login(user_info[0], user_info[1]);
                if (auth_login_status == "ok" || auth_login_status == "podpiska_end")
                {
                    login_in_use = true;
                    clear_form();
                    check_config_files();
                    main_form_open();
                }
                else if (auth_login_status == "login_not_mail")
                {
                    login_in_use = false;
                    clear_form();
                    login_form_open();
                    main_login_error_message.Dispatcher.Invoke(new Action(() => { main_login_error_message.Visibility = System.Windows.Visibility.Visible; }));
                    MessageBox.Show("Для продолжения работы в новом клиенте, вам необходимо изменить свой Логи на свой E-mail.\nДля этого войдите в свой Кабинет, на сайте https://client-portal.example/ru/account/");
                    System.Diagnostics.Process.Start("https://client-portal.example/ru/account/");
                }
                else if (auth_login_status == "bad")
                {
                    login_in_use = false;
                    clear_form();
                    login_form_open();
                    main_login_error_message.Dispatcher.Invoke(new Action(() => { main_login_error_message.Visibility = System.Windows.Visibility.Visible; }));
                }
                else
                {
                    login_in_use = false;
                    clear_form();
                    login_form_open();
                    main_login_error_message.Dispatcher.Invoke(new Action(() => { main_login_error_message.Visibility = System.Windows.Visibility.Visible; }));
                }
            }
            else
            {
                clear_form();
                login_form_open();
            }
        }
        // UN_BLOCK_NON_VPN
        public void un_block_non_vpn()
        {
            try
            {
                IPAddress serv_check;
                IPAddress gateway_check;
                // Both the server address and the saved default gateway must parse as IP
                // addresses, so an empty def_gateway skips the command.
                if (IPAddress.TryParse(ip_serv_to_connect, out serv_check) && IPAddress.TryParse(def_gateway, out gateway_check))
                {
                    Process iProcess = new Process();
                    ProcessStartInfo proc = new ProcessStartInfo();
                    proc.RedirectStandardInput = true;
                    proc.RedirectStandardOutput = true;
                    proc.UseShellExecute = false;
                    proc.FileName = "cmd.exe";
                    iProcess.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                    iProcess.StartInfo = proc;
                    iProcess.StartInfo.CreateNoWindow = true;
                    iProcess.StartInfo.Arguments = "/C route delete " + ip_serv_to_connect + " mask 255.255.255.255 " + def_gateway + " metric 1";
                    iProcess.StartInfo.Verb = "runas";
                    iProcess.Start();
                    iProcess.Dispose();
                }
            }
            catch
            {
                Trace.WriteLine("ERROR: 1 (un_block_non_vpn)");
            }
        }
        /// <summary>
        /// Discards redirected process output. Non-empty lines are checked but nothing is done with
        /// them.
        /// </summary>
        private void Process_OutputDataReceived222(object sender, DataReceivedEventArgs e)
        {
            try
            {
                if (!String.IsNullOrEmpty(e.Data))
                {
                }
            }
            catch
            {
                Trace.WriteLine("ERROR: (Process_OutputDataReceived222)");
            }
        }
    }
}
