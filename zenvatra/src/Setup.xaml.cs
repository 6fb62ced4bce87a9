/*
 * Lets the user pick a network adapter and enter a list of IP addresses, and keeps both as string
 * values under a Config key in HKEY_LOCAL_MACHINE. On construction the adapter list is filled, the
 * stored values are read back into the controls, and the save button is wired to write them out
 * again. The default entry at index 0 is stored as "0" and mapped back on load, so both ends must
 * agree on that marker.
 */
using MahApps.Metro.Controls;
using System;
using System.Collections.ObjectModel;
using System.Net.NetworkInformation;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Win32;
using ICSharpCode.SharpZipLib.Zip;

namespace zenvatra
{
    /// <summary>
    /// Логика взаимодействия для Window1.xaml
    /// </summary>
    public partial class Window1 : MetroWindow
    {
        public Window1()
        {
            InitializeComponent();
            // begin() fills the adapter list first, so that the saved entry can be selected in it.
            this.begin();
            load_config_if_el();
            this.main_settings_save_btn.Click += new RoutedEventHandler(this.save_network_card);
        }
        public void load_config_if_el()
        {
            try
            {
                // If the key is missing, OpenSubKey returns null and the GetValue call throws, so
                // control jumps to the catch before the IP box is filled.
                RegistryKey rk1;
                rk1 = Registry.LocalMachine.OpenSubKey("SOFTWARE\\\\EvtaNor Connector\\\\Config");
                string non_block_in = (string)rk1.GetValue("non_block_in");
                rk1.Close();
                // Maps the stored marker "0" back to the default entry's text so that entry can be
                // selected by value.
                if (non_block_in == "0")
                {
                    non_block_in = "По умолчанию";
                }
                this.main_setup_network_inteface.SelectedValue = non_block_in;

                RegistryKey rk2;
                rk2 = Registry.LocalMachine.OpenSubKey("SOFTWARE\\\\EvtaNor Connector\\\\Config");
                string non_block_ips = (string)rk2.GetValue("non_block_ips");
                rk2.Close();
                this.textBox_nonblock_ips.Text = non_block_ips;
            }
            catch
            {
                // Fallback selects the default entry, which save then writes as "0".
                this.main_setup_network_inteface.SelectedIndex = 0;
            }
        }
        public void begin()
        {
            // The default entry goes first so that index 0 always means no specific adapter;
            // save_network_card and load_config_if_el rely on that position.
            ObservableCollection<string> networks = new ObservableCollection<string> { "По умолчанию" };
            foreach (NetworkInterface adapter in NetworkInterface.GetAllNetworkInterfaces())
            {
                
                // An adapter whose name cannot be read is skipped instead of aborting the whole
                // list.
                try
                {
                    networks.Add(adapter.Name);
                }
                catch
                {

                }
            }
            this.main_setup_network_inteface.ItemsSource = networks;
        }
        public void save_network_card(object sender, EventArgs e)
        {
            if (this.main_setup_network_inteface.SelectedValue != null)
            {
                try
                {
                    string adapter_name = this.main_setup_network_inteface.SelectedValue.ToString();
                    // Checks the index, not the text. For example, choosing index 0 writes
                    // non_block_in = "0", which load turns back into the default entry.
                    if (this.main_setup_network_inteface.SelectedIndex == 0)
                    {
                        adapter_name = "0";
                    }
                    // CreateSubKey opens the key or creates it; writing under HKEY_LOCAL_MACHINE
                    // usually needs administrator rights, and a failure lands in the catch below.
                    RegistryKey rk = Registry.LocalMachine.CreateSubKey("SOFTWARE\\\\EvtaNor Connector\\\\Config");

                    rk.SetValue("non_block_in", adapter_name);
                    rk.Close();
                }
                catch
                {
                    MessageBox.Show("Не удалось сохранить сетевой интерфейс.", "Внимание");
                }
            }
            // The IP list is saved in its own try, even when no adapter is selected or the adapter
            // write failed, and is stored as typed, without parsing.
            try
                {
                    string non_block_ips = this.textBox_nonblock_ips.Text;
                    RegistryKey rk = Registry.LocalMachine.CreateSubKey("SOFTWARE\\\\EvtaNor Connector\\\\Config");

                    rk.SetValue("non_block_ips", non_block_ips);
                    rk.Close();
                }
                catch
                {
                    MessageBox.Show("Не удалось сохранить список IP-адресов.", "Внимание");
                }
                
            
        }
        /// <summary>
        /// Each of the three handlers gives the sending button a fixed green background; the sender
        /// must be a Button, or the cast throws.
        /// </summary>
        public void green_btn_backgroudn_change_click(object sender, RoutedEventArgs e)
        {
            Button btn = (Button)sender;
            SolidColorBrush brush = (SolidColorBrush)new BrushConverter().ConvertFrom("#339213");
            btn.Background = brush;
        }
        public void green_btn_backgroudn_change(object sender, RoutedEventArgs e)
        {
            Button btn = (Button)sender;
            SolidColorBrush brush = (SolidColorBrush)new BrushConverter().ConvertFrom("#5BCA35");
            btn.Background = brush;
        }
        public void green_btn_backgroudn_change_leave(object sender, RoutedEventArgs e)
        {
            Button btn = (Button)sender;
            SolidColorBrush brush = (SolidColorBrush)new BrushConverter().ConvertFrom("#3FB618");
            btn.Background = brush;
        }
        
    }
}
