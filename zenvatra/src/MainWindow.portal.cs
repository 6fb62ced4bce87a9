/*
 * Talks to the client portal. cabinet_request posts a form with the login, a password hash and a
 * check hash, and portal_download fetches a file; each retries once through a fixed proxy when the
 * direct call throws. Sign-in runs login_board_login_func on its own thread, and that calls
 * check_login. On success, check_login stores the pair in user_info and runs get_cabinet_syn,
 * which fills cabinet_info_sync, ost_time, subs_activate_can_connect and the account tab and
 * starts the countdown. Successful sign-ins are kept under the current user's login key, and
 * updates and config files arrive as zips that download_and_extract unpacks.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Windows;
using ICSharpCode.SharpZipLib.Zip;
using MahApps.Metro.Controls;
using Microsoft.Win32;

namespace zenvatra
{
    /// <summary>
    /// Portal calls of MainWindow: sign-in, account, updates and config files.
    /// </summary>
    public partial class MainWindow : MetroWindow
    {
        public const string portal_url = "https://client-portal.example/clients/vpn_client/";
        public const string login_key = @"SOFTWARE\EvtaNor Connector\Login";

        //--------------------------------------------------------------------- portal requests
        private static string md5_hex(string text)
        {
            // Lower-case hex with two digits per byte gives 32 characters; Encoding.Default is the
            // system ANSI code page on .NET Framework, so the hash of a non-ASCII password depends
            // on that code page.
            return string.Concat(MD5.Create().ComputeHash(Encoding.Default.GetBytes(text)).Select(b => b.ToString("x2")));
        }

        /// <summary>
        /// POST to cabinet, as auto_re_combox_clicked does; when the direct call throws, once more
        /// through the proxy.
        /// </summary>
        public string cabinet_request(string login, string pass, string cmd)
        {
            string str_temp_pass = md5_hex(pass);
            // The check value hashes the login, the password hash and a fixed constant together.
            string str_temp_hash = md5_hex(login + str_temp_pass + "CLIENT_CHECK_SALT_PLACEHOLDER");
            // Only the login is escaped: the hashes are hex, and cmd is one of the callers' plain
            // words, such as get_info.
            string data = "apro_login=" + Uri.EscapeDataString(login) + "&apro_pass=" + str_temp_pass + "&apro_check=" + str_temp_hash + "&cmd=" + cmd;
            WebClient wb = new WebClient();
            wb.Headers.Add("User-Agent", "evtanor");
            wb.Headers["Content-type"] = "application/x-www-form-urlencoded";
            try
            {
                // UploadString sends a POST; any exception, including one for an HTTP error
                // status, falls through to the proxy retry below.
                return wb.UploadString(portal_url + "cabinet", data);
            }
            catch
            {
                // With true, local addresses bypass the proxy; an exception from the retry goes to
                // the caller, and check_login and get_cabinet_syn both catch it.
                WebProxy proxy = new WebProxy("203.0.113.10:7199", true);
                proxy.Credentials = new NetworkCredential("PROXY_USER_PLACEHOLDER", "PROXY_PASSWORD_PLACEHOLDER");
                wb.Proxy = proxy;
                wb.Headers.Add("User-Agent", "evtanor");
                wb.Headers["Content-type"] = "application/x-www-form-urlencoded";
                return wb.UploadString(portal_url + "cabinet", data);
            }
        }

        /// <summary>GET of a portal file, with the same proxy fallback.</summary>
        public byte[] portal_download(string name)
        {
            WebClient wb = new WebClient();
            wb.Headers.Add("User-Agent", "evtanor");
            try
            {
                // An exception from the retry reaches the caller; check_new_version catches it,
                // and so do the callers of the config and update downloads.
                return wb.DownloadData(portal_url + name);
            }
            catch
            {
                WebProxy proxy = new WebProxy("203.0.113.10:7199", true);
                proxy.Credentials = new NetworkCredential("PROXY_USER_PLACEHOLDER", "PROXY_PASSWORD_PLACEHOLDER");
                wb.Proxy = proxy;
                wb.Headers.Add("User-Agent", "evtanor");
                return wb.DownloadData(portal_url + name);
            }
        }

        /// <summary>Downloads a zip from the portal and extracts it into folder.</summary>
        public void download_and_extract(string name, string folder)
        {
            // GetTempFileName creates an empty file, which the download then overwrites.
            string zip = Path.GetTempFileName();
            File.WriteAllBytes(zip, portal_download(name));
            Directory.CreateDirectory(folder);
            // A null file filter extracts every entry.
            new FastZip().ExtractZip(zip, folder, null);
            File.Delete(zip);
        }

        //--------------------------------------------------------------------- sign-in
        public bool check_login_file()
        {
            try
            {
                RegistryKey reg = Registry.CurrentUser.OpenSubKey(login_key);
                // Counts as saved only when the key and both values exist; OpenSubKey gives null
                // for a missing key.
                bool saved = reg != null && reg.GetValue("login") != null && reg.GetValue("pass") != null;
                if (reg != null)
                {
                    reg.Close();
                }
                return saved;
            }
            catch
            {
                Trace.WriteLine("ERROR: 1 (check_login_file)");
                return false;
            }
        }

        public void read_login_pass_from_login_file()
        {
            try
            {
                // With no key, reg is null, and the throw lands in the catch, leaving user_info as
                // it was.
                RegistryKey reg = Registry.CurrentUser.OpenSubKey(login_key);
                user_info[0] = (string)reg.GetValue("login");
                user_info[1] = (string)reg.GetValue("pass");
                reg.Close();
            }
            catch
            {
                Trace.WriteLine("ERROR: 1 (read_login_pass_from_login_file)");
            }
        }

        /// <summary>
        /// Asks the portal about a sign-in: "ok", "podpiska_end" (subscription over),
        /// "login_not_mail" or "bad"; "error" when the portal can't be reached. On "ok" and
        /// "podpiska_end" it keeps the sign-in in user_info and reads the account.
        /// </summary>
        public string check_login(string login, string pass)
        {
            string answer;
            try
            {
                // Trimmed so that surrounding whitespace, such as a trailing newline, does not
                // spoil the string comparisons below.
                answer = cabinet_request(login, pass, "check_login").Trim();
            }
            catch
            {
                Trace.WriteLine("ERROR: 1 (check_login)");
                return "error";
            }
            // Any answer other than podpiska_end allows connecting here, "bad" included;
            // get_cabinet_syn then resets the flag from the time left when it reads the account.
            subs_activate_can_connect = answer != "podpiska_end";
            if (answer == "ok" || answer == "podpiska_end")
            {
                // Every sign-in, typed or saved, reads the account once; get_cabinet_syn reads user_info.
                user_info[0] = login;
                user_info[1] = pass;
                // Runs synchronously, so the account is read before the caller goes on.
                get_cabinet_syn();
            }
            return answer;
        }

        /// <summary>The sign-in button's thread (and Enter in either field).</summary>
        public void login_board_login_func()
        {
            string login = "";
            string pass = "";
            // The fields are read through their dispatcher because this runs off the UI thread;
            // Invoke waits, so login and pass are set before the checks.
            main_signin_email_textbox.Dispatcher.Invoke(new Action(() => { login = main_signin_email_textbox.Text.Trim(); }));
            main_signin_pass_textbox.Dispatcher.Invoke(new Action(() => { pass = main_signin_pass_textbox.Password; }));
            // An empty field shows the error without asking the portal.
            if (login == "" || pass == "")
            {
                main_login_error_message.Dispatcher.Invoke(new Action(() => { main_login_error_message.Visibility = Visibility.Visible; }));
                return;
            }
            // "error" and "bad" both fall to the last branch and show the same message.
            string auth_login_status = check_login(login, pass);
            if (auth_login_status == "ok" || auth_login_status == "podpiska_end")
            {
                try
                {
                    // Saved for the next start; a failure to save is only traced, and sign-in goes
                    // on.
                    RegistryKey reg = Registry.CurrentUser.CreateSubKey(login_key);
                    reg.SetValue("login", login);
                    reg.SetValue("pass", pass);
                    reg.Close();
                }
                catch
                {
                    Trace.WriteLine("ERROR: 1 (login_board_login_func)");
                }
                login_in_use = true;
                clear_form();
                // The configs come before the main form; main_form_open runs inline here, since
                // this is not the UI thread.
                check_config_files();
                main_form_open();
            }
            else if (auth_login_status == "login_not_mail")
            {
                // The login must become an e-mail address: the sign-in panel comes back with its
                // error shown, and the account page opens.
                login_in_use = false;
                clear_form();
                login_form_open();
                main_login_error_message.Dispatcher.Invoke(new Action(() => { main_login_error_message.Visibility = System.Windows.Visibility.Visible; }));
                MessageBox.Show("Для продолжения работы в новом клиенте, вам необходимо изменить свой Логи на свой E-mail.\nДля этого войдите в свой Кабинет, на сайте https://client-portal.example/ru/account/");
                System.Diagnostics.Process.Start("https://client-portal.example/ru/account/");
            }
            else
            {
                main_login_error_message.Dispatcher.Invoke(new Action(() => { main_login_error_message.Visibility = Visibility.Visible; }));
            }
        }

        //--------------------------------------------------------------------- account
        /// <summary>
        /// Reads the account ("get_info": e-mail|balance|tariff|paid until|seconds left|server time
        /// (Unix seconds)|auto-extend|double VPN|quadro VPN) into cabinet_info_sync and the account tab.
        /// </summary>
        public void get_cabinet_syn()
        {
            try
            {
                // With fewer than seven fields, an index below throws, but Array.Copy has already
                // run, so cabinet_info_sync keeps the fields that arrived.
                string[] fields = cabinet_request(user_info[0], user_info[1], "get_info").Trim().Split('|');
                Array.Copy(fields, cabinet_info_sync, Math.Min(fields.Length, cabinet_info_sync.Length));
                ost_time = TimeSpan.FromSeconds(long.Parse(fields[4]));
                // Unix seconds are counted from 1970 UTC and then converted to local time.
                serv_time = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddSeconds(long.Parse(fields[5])).ToLocalTime();
                // Connecting is allowed only when time is left, overriding the value that
                // check_login set.
                subs_activate_can_connect = ost_time > TimeSpan.Zero;
                account_email_text.Dispatcher.Invoke(new Action(() =>
                {
                    account_email_text.Text = fields[0];
                    account_balance_text.Text = fields[1];
                    account_tariff_text.Text = fields[2];
                    account_paid_until_text.Text = fields[3];
                    // Only "1" checks the box.
                    main_account_autoextend_checkbox.IsChecked = fields[6] == "1";
                    timer1.Start();
                }));
            }
            catch
            {
                Trace.WriteLine("ERROR: 1 (get_cabinet_syn)");
            }
        }

        //--------------------------------------------------------------------- updates and configs
        /// <summary>True when the portal's "version" is newer than this program.</summary>
        public bool check_new_version()
        {
            try
            {
                Version latest = new Version(Encoding.UTF8.GetString(portal_download("version")).Trim());
                return latest > Assembly.GetExecutingAssembly().GetName().Version;
            }
            catch
            {
                Trace.WriteLine("ERROR: 1 (check_new_version)");
                return false;
            }
        }

        /// <summary>Extracts the portal's update.zip to a temporary folder, starts its setup program and quits.</summary>
        public void download_new_version()
        {
            try
            {
                string folder = Path.Combine(Path.GetTempPath(), "evtanor_update");
                if (Directory.Exists(folder))
                {
                    // Emptied first so that files from an earlier update are not picked up.
                    Directory.Delete(folder, true);
                }
                download_and_extract("update.zip", folder);
                // Takes the first .exe found anywhere under the folder; GetFiles does not
                // guarantee an order.
                Process.Start(Directory.GetFiles(folder, "*.exe", SearchOption.AllDirectories).First());
                // The setup program replaces this one: the client ends here, tray icon first.
                tb.Dispatcher.Invoke(new Action(() => { tb.Dispose(); }));
                Environment.Exit(0);
            }
            catch
            {
                Trace.WriteLine("ERROR: 1 (download_new_version)");
            }
        }

        public void check_config_files()
        {
            try
            {
                string folder = AppDomain.CurrentDomain.BaseDirectory + "/config/";
                // Null slots are skipped; a single missing file is enough to download and extract
                // the whole configs.zip.
                if (all_conf_files.Any(need_file => need_file != null && !File.Exists(folder + need_file)))
                {
                    download_config_files();
                }
            }
            catch
            {
                Trace.WriteLine("ERROR: 1 (check_config_files)");
            }
        }

        public void download_config_files()
        {
            try
            {
                download_and_extract("configs.zip", AppDomain.CurrentDomain.BaseDirectory + "/config");
            }
            catch
            {
                Trace.WriteLine("ERROR: 1 (download_config_files)");
            }
        }
    }
}
