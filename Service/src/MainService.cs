using System;
using System.Net;
using System.Net.Sockets;
using System.ServiceProcess;
using System.Diagnostics;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Net.NetworkInformation;
using System.Timers;
using Microsoft.Win32;

namespace Service
{
    /// <summary>
    /// All state lives in instance fields, which are shared by the passes, the restore and the
    /// event handlers; Program creates a single instance.
    /// </summary>
    public class MainService : ServiceBase
    {
        private System.ComponentModel.IContainer components;
        /// <summary>
        /// Constructed disabled, as System.Timers.Timer always is; OnStart enables it, and
        /// AddressChangedCallback may disable it again.
        /// </summary>
        private System.Timers.Timer recheck_timer = new System.Timers.Timer(10 * 1000);
        public string def_gateway = "";
        public string def_gateway_loc_ip = "";
        /// <summary>
        /// Set only in the gateway branches of the two passes and read by un_block_non_vpn_traffic;
        /// empty until such a branch runs.
        /// </summary>
        public string old_def_gateway = "";
        public string old_def_gateway_loc_ip = "";
        /// <summary>
        /// True only when the registry value isservice_block is exactly the string "1". It is read
        /// once in OnStart; while it is false, the timer, the network events and OnStop all do
        /// nothing.
        /// </summary>
        public bool isblock_work = false;
        /// <summary>
        /// Adapter name from non_block_in. Empty or "0" selects the all-adapter pass; any other
        /// value must equal NetworkInterface.Name exactly (ordinal, case-sensitive).
        /// </summary>
        public string non_vpn_block_interface = "";
        /// <summary>
        /// Newline-separated extra addresses from non_block_ips, refreshed at the start of each
        /// pass. An absent or empty registry value keeps the list from the previous pass.
        /// </summary>
        public string non_block_ips_old = "";
        /// <summary>
        /// IPv4 interface index of the last adapter examined that had an IPv4 address; it limits
        /// the default-route delete to that interface and stays empty until a pass reads one.
        /// </summary>
        public string interface_id = "";

        public MainService()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Configuration must be read before the first pass, because the handlers test isblock_work
        /// and non_vpn_block_interface. Each read has its own empty catch, so a missing key (null
        /// RegistryKey) leaves blocking off and selects all-adapter mode.
        /// </summary>
        protected override void OnStart(string[] args)
        {
            // On a 64-bit OS the key is opened in the 64-bit registry view explicitly, so a 32-bit
            // process reads the native key rather than the redirected 32-bit copy.
            if (Environment.Is64BitOperatingSystem)
            {
                try
                {
                    RegistryKey key64 = RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry64);
                    RegistryKey rk = key64.OpenSubKey(@"SOFTWARE\EvtaNor Connector\Config");

                    // The cast needs a string value; a value stored as a number makes the cast
                    // throw, and through the catch blocking stays off.
                    if ((string)rk.GetValue("isservice_block") == "1")
                    {
                        isblock_work = true;
                    }
                    rk.Close();
                    key64.Close();
                }catch { } 
               

                try
                {
                    RegistryKey key64i = RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry64);
                    RegistryKey rki = key64i.OpenSubKey(@"SOFTWARE\EvtaNor Connector\Config");
                    // GetValue gives null for an absent value, and the null check below then
                    // leaves non_vpn_block_interface empty.
                    string non_block_in = (string)rki.GetValue("non_block_in");
                    key64i.Close();
                    rki.Close();
                    if (non_block_in != null)
                    {
                        non_vpn_block_interface = non_block_in;
                    }
                }
                catch { }
            }
            else
            {
                try
                {
                    RegistryKey rk = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\EvtaNor Connector\Config");
                    if ((string)rk.GetValue("isservice_block") == "1")
                    {
                        isblock_work = true;
                    }
                    rk.Close();
                }catch { }
                

                try
                {
                    RegistryKey rki = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\EvtaNor Connector\Config");
                    string non_block_in =(string) rki.GetValue("non_block_in");
                    rki.Close();
                    if (non_block_in != null)
                    {
                        non_vpn_block_interface = non_block_in;
                    }
                }
                catch { }
            }

            

            // The timer is still disabled here, so the Enabled = false inside the handler has no
            // lasting effect on this first call, and blocking starts without waiting for an event
            // or the first tick.
            AddressChangedCallback(this, EventArgs.Empty); // для первоначальной проверки
            NetworkChange.NetworkAddressChanged += new NetworkAddressChangedEventHandler(AddressChangedCallback);
            // The same method handles both events: it takes EventArgs, so it fits the availability
            // delegate as well, whose argument type derives from EventArgs.
            NetworkChange.NetworkAvailabilityChanged += new NetworkAvailabilityChangedEventHandler(AddressChangedCallback);
            // Timer ticks arrive on pool threads and can come while the network-change handler
            // runs. Both write the same fields, so the passes and un_block_non_vpn_traffic run one
            // at a time.
            recheck_timer.Elapsed += new ElapsedEventHandler(recheck_timer_elapsed); // бесконечного цикла
            recheck_timer.Interval = 10 * 1000; // интервал бесконечного цикла
            // From here on the pass repeats every 10 seconds whether or not anything changed,
            // until a network change while interface_id is empty switches the timer off.
            recheck_timer.Enabled = true;
        }

        /// <summary>
        /// Makes the same adapter-mode choice as AddressChangedCallback but never touches the
        /// timer. For example, non_block_in "Ethernet" runs the named-adapter pass, while "" or "0"
        /// runs the all-adapter pass.
        /// </summary>
        public void recheck_timer_elapsed(Object source, ElapsedEventArgs e)
        {
            if (isblock_work)
            {
                if (non_vpn_block_interface != "" && non_vpn_block_interface != "0")
                {
                    block_non_vpn_traffic_on_interface();
                }
                else
                {
                    block_non_vpn_traffic();
                }
            }
        }

        public void AddressChangedCallback(object sender, EventArgs e)
        {
            if (isblock_work)
            {
                // While no interface index has been read, a network change disables the periodic
                // recheck. Only OnStart enables the timer, so from then on only network events
                // trigger passes.
                if (interface_id == "")
                {
                    recheck_timer.Enabled = false;
                }
                if (non_vpn_block_interface != "" && non_vpn_block_interface != "0")
                {
                    block_non_vpn_traffic_on_interface();
                }
                else
                {
                    block_non_vpn_traffic();
                }
            }
        }

        /// <summary>
        /// The restore runs only when blocking was on at start, and it relies on whatever the last
        /// pass left in the in-memory fields.
        /// </summary>
        protected override void OnStop()
        {
            if (isblock_work)
            {
                un_block_non_vpn_traffic();
            }
        }

        /// <summary>
        /// Empty, so a pause leaves the timer, the event handlers and the routes exactly as they
        /// are.
        /// </summary>
        protected override void OnPause(){}

        protected override void OnContinue(){}

        /// <summary>
        /// Restores normal routing from the in-memory old_* values of the last pass. The registry
        /// copies written by the block passes are not read back here. With no blocked gateway,
        /// nothing is run.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public void un_block_non_vpn_traffic()
        {
            try
            {
                if (def_gateway != "0.0.0.0" && old_def_gateway != "")
                {
                    // The host routes are deleted first, each naming the same next hop that was
                    // used when it was added, and the default route is re-added last.
                    exec_cmd("/C route delete 203.0.113.10 " + old_def_gateway);
                    exec_cmd("/C route delete 203.0.113.11 " + old_def_gateway);

                    // Only the entries in the current list are deleted; the split matches the one
                    // used when adding.
                    if (non_block_ips_old != "" && non_block_ips_old != null)
                    {
                        foreach (string non_block_ip in non_block_ips_old.Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries))
                        {
                            exec_cmd("/C route delete " + non_block_ip + " " + old_def_gateway);
                        }
                    }
                    exec_cmd("/C route add 0.0.0.0 mask 0.0.0.0 " + old_def_gateway + " metric 10");
                }
                else if (old_def_gateway_loc_ip != "")
                {
                    exec_cmd("/C route delete 203.0.113.10 " + old_def_gateway_loc_ip);
                    exec_cmd("/C route delete 203.0.113.11 " + old_def_gateway_loc_ip);

                    if (non_block_ips_old != "" && non_block_ips_old != null)
                    {
                        foreach (string non_block_ip in non_block_ips_old.Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries))
                        {
                            exec_cmd("/C route delete " + non_block_ip + " " + old_def_gateway_loc_ip);
                        }
                    }
                    // In this branch the adapter's own address is the next hop, mirroring the
                    // on-link add in the passes.
                    exec_cmd("/C route add 0.0.0.0 mask 0.0.0.0 " + old_def_gateway_loc_ip + " metric 10");
                }
            }catch { }
        }

        /// <summary>
        /// Named-adapter pass in three steps: refresh the address list from the registry, read the
        /// gateway, IPv4 address and index of the adapter named non_vpn_block_interface, then
        /// rewrite the routes through that gateway.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public void block_non_vpn_traffic_on_interface()
        {
            if (Environment.Is64BitOperatingSystem)
            {
                // This read sits outside the try below, so a missing key (null rkf) makes the pass
                // throw before any route changes.
                RegistryKey key64f = RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry64);
                RegistryKey rkf = key64f.OpenSubKey(@"SOFTWARE\EvtaNor Connector\Config");
                string non_block_ips = (string)rkf.GetValue("non_block_ips");
                rkf.Close();
                key64f.Close();
                // Only a non-empty value replaces the list; the inequality test only avoids
                // assigning the same string again.
                if (non_block_ips != "" && non_block_ips != null)
                {
                    if (non_block_ips_old != non_block_ips)
                    {
                        non_block_ips_old = non_block_ips;
                    }
                }
            }
            else
            {
                RegistryKey rkf = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\EvtaNor Connector\Config");
                string non_block_ips = (string)rkf.GetValue("non_block_ips");
                rkf.Close();
                if (non_block_ips != "" && non_block_ips != null)
                {
                    if (non_block_ips_old != non_block_ips)
                    {
                        non_block_ips_old = non_block_ips;
                    }
                }
            }

            try
            {
                foreach (NetworkInterface nic in NetworkInterface.GetAllNetworkInterfaces())
                {
                    // With no adapter of that name, the gateway fields keep their values from the
                    // previous pass and the route steps below still use them.
                    if (non_vpn_block_interface == nic.Name)
                    {
                        string ip = string.Empty;
                        // The address is this adapter's first IPv4 address. The loop stops there
                        // whether or not the index was read.
                        foreach (var ipAddress in nic.GetIPProperties().UnicastAddresses.Select(u => u.Address))
                        {
                            if (ipAddress.AddressFamily == AddressFamily.InterNetwork)
                            {
                                ip = ipAddress.ToString();
                                try
                                {
                                    // GetIPv4Properties can throw, for example when IPv4 is not
                                    // enabled on the adapter; interface_id then keeps its earlier
                                    // value.
                                    interface_id = nic.GetIPProperties().GetIPv4Properties().Index.ToString();
                                    break;
                                }
                                catch
                                {
                                    break;
                                }
                            }
                        }

                        // FirstOrDefault yields null when the adapter lists no gateway, so reading
                        // .Address throws and the outer catch ends the pass with no route changed.
                        def_gateway = nic.GetIPProperties().GatewayAddresses.FirstOrDefault().Address.ToString();
                        // A '%' scope suffix or a ':' marks an IPv6 gateway text, so the second
                        // and then the third entry are tried; ElementAt throws, ending the pass,
                        // if the list is shorter.
                        if (def_gateway.IndexOf("%") > 0 || def_gateway.IndexOf(":") > 0)
                        {
                            def_gateway = nic.GetIPProperties().GatewayAddresses.ElementAt(1).Address.ToString();
                            if (def_gateway.IndexOf("%") > 0 || def_gateway.IndexOf(":") > 0)
                            {
                                def_gateway = nic.GetIPProperties().GatewayAddresses.ElementAt(2).Address.ToString();
                            }
                        }

                        if (def_gateway == "0.0.0.0" || def_gateway == "")
                        {
                            if (def_gateway == "")
                            {
                                def_gateway = "0.0.0.0";
                            }
                            if (ip != string.Empty)
                            {
                                def_gateway_loc_ip = ip;
                            }
                        }
                    }
                }

                if (def_gateway == "0.0.0.0")
                {
                    // IndexOf(prefix) != 0 means the text does not begin with that prefix; an
                    // address beginning with either prefix gives 0, and then the pass changes
                    // nothing.
                    if (def_gateway_loc_ip.IndexOf("10.200.0.") != 0 && def_gateway_loc_ip.IndexOf("10.8.") != 0)
                    {
                        // The in-memory copy is set before, and independently of, the registry
                        // write, whose failure is swallowed, so the restore can still use it.
                        old_def_gateway_loc_ip = def_gateway_loc_ip;

                        try
                        {
                            if (Environment.Is64BitOperatingSystem)
                            {
                                RegistryKey key64 = RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry64);
                                RegistryKey rk = key64.CreateSubKey("SOFTWARE\\EvtaNor Connector\\Config");
                                rk.SetValue("old_def_gateway_loc_ip", old_def_gateway_loc_ip);
                                rk.Close();
                                key64.Close();

                                RegistryKey key64st = RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry64);
                                RegistryKey rkst = key64st.CreateSubKey("SOFTWARE\\EvtaNor Connector\\Config");
                                rkst.SetValue("old_def_gateway", "0.0.0.0");
                                rkst.Close();
                                key64st.Close();
                            }
                            else
                            {
                                RegistryKey rk = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(@"SOFTWARE\EvtaNor Connector\Config");
                                rk.SetValue("old_def_gateway_loc_ip", old_def_gateway_loc_ip);
                                rk.Close();

                                RegistryKey rkst = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(@"SOFTWARE\EvtaNor Connector\Config");
                                rkst.SetValue("old_def_gateway", "0.0.0.0");
                                rkst.Close();
                            }
                        }
                        catch { }

                        if (interface_id != "")
                        {
                            exec_cmd("/C route delete 0.0.0.0 if " + interface_id);
                        }
                        else
                        {
                            exec_cmd("/C route delete 0.0.0.0");
                        }


                        // Host routes for the two fixed addresses and the listed ones go through
                        // the local address, so these destinations keep a route after the default
                        // one is deleted.
                        exec_cmd("/C route add 203.0.113.10 " + def_gateway_loc_ip);
                        exec_cmd("/C route add 203.0.113.11 " + def_gateway_loc_ip);

                        if (non_block_ips_old != "" && non_block_ips_old != null)
                        {
                            // Split on Environment.NewLine with empty entries dropped: a value of
                            // two lines plus a trailing newline gives two route commands. An entry
                            // with a shell metacharacter is dropped inside exec_cmd.
                            foreach (string non_block_ip in non_block_ips_old.Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries))
                            {
                                exec_cmd("/C route add " + non_block_ip + " " + def_gateway_loc_ip);
                            }
                        }
                    }
                }
                else
                {
                    // An empty gateway means no adapter has the configured name: no route is changed.
                    if (def_gateway != "" && def_gateway.IndexOf("10.200.0.") != 0 && def_gateway.IndexOf("10.8.") != 0)
                    {
                        try
                        {
                            if (Environment.Is64BitOperatingSystem)
                            {
                                RegistryKey key64 = RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry64);
                                RegistryKey rk = key64.CreateSubKey("SOFTWARE\\EvtaNor Connector\\Config");
                                rk.SetValue("old_def_gateway", def_gateway);
                                rk.Close();

                                key64.Close();
                            }
                            else
                            {
                                RegistryKey rk = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(@"SOFTWARE\EvtaNor Connector\Config");
                                rk.SetValue("old_def_gateway", def_gateway);
                                rk.Close();
                            }
                        }
                        catch { }

                        // un_block_non_vpn_traffic reads this in-memory copy to put the default route
                        // back.
                        old_def_gateway = def_gateway;

                        // Only the default route through this gateway is deleted. No existing
                        // routes are checked, so every pass repeats these commands even when they
                        // are already in effect.
                        exec_cmd("/C route delete 0.0.0.0 " + def_gateway);

                        exec_cmd("/C route add 203.0.113.10 " + def_gateway);
                        exec_cmd("/C route add 203.0.113.11 " + def_gateway);

                        if (non_block_ips_old != "" && non_block_ips_old != null)
                        {
                            foreach (string non_block_ip in non_block_ips_old.Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries))
                            {
                                exec_cmd("/C route add " + non_block_ip + " " + def_gateway);
                            }
                        }
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Same blocking as block_non_vpn_traffic_on_interface, but it considers every adapter.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public void block_non_vpn_traffic()
        {
            // As in the named pass, this registry read is outside the try, so a missing key throws
            // out of the pass.
            if (Environment.Is64BitOperatingSystem)
            {
                RegistryKey key64f = RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry64);
                RegistryKey rkf = key64f.OpenSubKey(@"SOFTWARE\EvtaNor Connector\Config");
                string non_block_ips = (string) rkf.GetValue("non_block_ips");
                rkf.Close();
                key64f.Close();
                if (non_block_ips != "" && non_block_ips != null)
                {
                    if (non_block_ips_old != non_block_ips)
                    {
                        non_block_ips_old = non_block_ips;
                    }
                }
            }
            else
            {
                RegistryKey rkf = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\EvtaNor Connector\Config");
                string non_block_ips = (string)rkf.GetValue("non_block_ips");
                rkf.Close();
                if (non_block_ips != "" && non_block_ips != null)
                {
                    if (non_block_ips_old != non_block_ips)
                    {
                        non_block_ips_old = non_block_ips;
                    }
                }
            }

            try
            {
                // Each iteration overwrites def_gateway, def_gateway_loc_ip and interface_id; the
                // loop stops at the Up adapter that holds the chosen gateway, so its values are
                // used below.
                foreach (NetworkInterface nic in NetworkInterface.GetAllNetworkInterfaces())
                {
                    string ip = string.Empty;
                    foreach (var ipAddress in nic.GetIPProperties().UnicastAddresses.Select(u => u.Address))
                    {
                        if (ipAddress.AddressFamily == AddressFamily.InterNetwork)
                        {
                            ip = ipAddress.ToString();
                            try
                            {
                                interface_id = nic.GetIPProperties().GetIPv4Properties().Index.ToString();
                                break;
                            }
                            catch
                            {
                                break;
                            }
                        }
                    }

                    // The query lists the gateways of every Up adapter in enumeration order,
                    // independent of nic, so def_gateway gets the same value on every iteration.
                    // The query is deferred, so each First or ElementAt call enumerates the
                    // adapters again.
                    var activeDevGatewayAdds =
                        from nics in NetworkInterface.GetAllNetworkInterfaces()
                        from props in nics.GetIPProperties().GatewayAddresses
                        where nics.OperationalStatus == OperationalStatus.Up // Is the interface live right now?
                        select props.Address.ToString();



                    // First throws when no Up adapter has a gateway, and the outer catch then ends
                    // the pass with no route changed.
                    def_gateway = activeDevGatewayAdds.First();

                    if (def_gateway.IndexOf("%") > 0 || def_gateway.IndexOf(":") > 0)
                    {
                        // IPv6: the next entries of the Up-adapter list are tried, up to the third.
                        def_gateway = activeDevGatewayAdds.ElementAt(1);
                        if (def_gateway.IndexOf("%") > 0 || def_gateway.IndexOf(":") > 0)
                        {
                            // ElementAt throws if there are fewer entries, which ends the pass in
                            // the outer catch.
                            def_gateway = activeDevGatewayAdds.ElementAt(2);
                        }
                    }

                    if (def_gateway == "0.0.0.0" || def_gateway == "")
                    {
                        if (def_gateway == "")
                        {
                            def_gateway = "0.0.0.0";
                        }
                        if (ip != string.Empty)
                        {
                            def_gateway_loc_ip = ip;
                        }
                    }
                    // If no adapter matches, the loop runs to the end and the last adapter's
                    // address and index stay in the fields.
                    if (nic.OperationalStatus == OperationalStatus.Up && nic.GetIPProperties().GatewayAddresses.Any(g => g.Address.ToString() == def_gateway))
                    {
                        break;
                    }
                }

                if (def_gateway == "0.0.0.0")
                {
                    // Same prefix exclusion as the named pass: an address beginning with either
                    // prefix leaves the routes unchanged.
                    if (def_gateway_loc_ip.IndexOf("10.200.0.") != 0 && def_gateway_loc_ip.IndexOf("10.8.") != 0)
                    {
                        old_def_gateway_loc_ip = def_gateway_loc_ip;

                        try
                        {
                            if (Environment.Is64BitOperatingSystem)
                            {
                                RegistryKey key64 = RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry64);
                                RegistryKey rk = key64.CreateSubKey("SOFTWARE\\EvtaNor Connector\\Config");
                                rk.SetValue("old_def_gateway_loc_ip", old_def_gateway_loc_ip);
                                rk.Close();
                                key64.Close();

                                RegistryKey key64st = RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry64);
                                RegistryKey rkst = key64st.CreateSubKey("SOFTWARE\\EvtaNor Connector\\Config");
                                rkst.SetValue("old_def_gateway", "0.0.0.0");
                                rkst.Close();
                                key64st.Close();
                            }
                            else
                            {
                                RegistryKey rk = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(@"SOFTWARE\EvtaNor Connector\Config");
                                rk.SetValue("old_def_gateway_loc_ip", old_def_gateway_loc_ip);
                                rk.Close();

                                RegistryKey rkst = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(@"SOFTWARE\EvtaNor Connector\Config");
                                rkst.SetValue("old_def_gateway", "0.0.0.0");
                                rkst.Close();
                            }
                        }
                        catch { }

                        try
                        {
                            // "HH:mm:ss tt" is a 24-hour time with an AM/PM designator; the result
                            // only goes into the value "test", which nothing in this class reads.
                            string time = DateTime.Now.ToString("HH:mm:ss tt");

                            // This note always opens the 64-bit view, without the OS check that
                            // the other writes use.
                            RegistryKey key64 = RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry64);
                            RegistryKey rk = key64.CreateSubKey("SOFTWARE\\EvtaNor Connector\\Config");
                            rk.SetValue("test", "delete 0.0.0.0 and"+def_gateway_loc_ip+" ("+ def_gateway+") "  + time);
                            rk.Close();

                            key64.Close();
                        }
                        catch { }

                        // Unlike the named pass, interface_id here is the index of the adapter the
                        // loop stopped on, or of the last one examined.
                        if (interface_id != "")
                        {
                            exec_cmd("/C route delete 0.0.0.0 if " + interface_id);
                        }
                        else
                        {
                            exec_cmd("/C route delete 0.0.0.0");
                        }


                        exec_cmd("/C route add 203.0.113.10 " + def_gateway_loc_ip);
                        exec_cmd("/C route add 203.0.113.11 " + def_gateway_loc_ip);

                        if (non_block_ips_old != "" && non_block_ips_old != null)
                        {
                            foreach (string non_block_ip in non_block_ips_old.Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries))
                            {
                                exec_cmd("/C route add " + non_block_ip + " " + def_gateway_loc_ip);
                            }
                        }
                    }
                }
                else
                {
                    if (def_gateway.IndexOf("10.200.0.") != 0 && def_gateway.IndexOf("10.8.") != 0)
                    {
                        try
                        {
                            if (Environment.Is64BitOperatingSystem)
                            {
                                RegistryKey key64 = RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry64);
                                RegistryKey rk = key64.CreateSubKey("SOFTWARE\\EvtaNor Connector\\Config");
                                rk.SetValue("old_def_gateway", def_gateway);
                                rk.Close();

                                key64.Close();
                            }
                            else
                            {
                                RegistryKey rk = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(@"SOFTWARE\EvtaNor Connector\Config");
                                rk.SetValue("old_def_gateway", def_gateway);
                                rk.Close();
                            }
                        }
                        catch { }

                        // Set even when the registry write failed, so the restore still has the
                        // gateway.
                        old_def_gateway = def_gateway;

                        try
                        {
                            string time = DateTime.Now.ToString("HH:mm:ss tt");
                            RegistryKey key64 = RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry64);
                            RegistryKey rk = key64.CreateSubKey("SOFTWARE\\EvtaNor Connector\\Config");
                            rk.SetValue("test", "delete 0.0.0.0 OK"+ def_gateway+ " "+time);
                            rk.Close();

                            key64.Close();
                        }
                        catch { }

                        // The delete names the gateway, so only the default route through it is
                        // removed before the host routes are added through the same gateway.
                        exec_cmd("/C route delete 0.0.0.0 " + def_gateway);

                        exec_cmd("/C route add 203.0.113.10 " + def_gateway);
                        exec_cmd("/C route add 203.0.113.11 " + def_gateway);

                        if (non_block_ips_old != "" && non_block_ips_old != null)
                        {
                            foreach (string non_block_ip in non_block_ips_old.Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries))
                            {
                                exec_cmd("/C route add " + non_block_ip + " " + def_gateway);
                            }
                        }
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Runs command as arguments to cmd.exe. Start does not wait for it to finish, and its
        /// output is not read, so the caller gets no result. The process object is released
        /// once it has started.
        /// </summary>
        public void exec_cmd(string command)
        {
            // A command containing & | < > ^, a double quote or a line break is dropped without
            // running and without notice, so such a registry entry yields no route.
            if (command != null && command.IndexOfAny(new[] { '&', '|', '<', '>', '^', '"', '\r', '\n' }) >= 0)
            {
                return;
            }
            Process cmd = new Process();
            ProcessStartInfo cmdsi = new ProcessStartInfo();
            cmdsi.RedirectStandardInput = true;
            cmdsi.RedirectStandardOutput = true;
            cmdsi.UseShellExecute = false;
            cmdsi.FileName = "cmd.exe";
            cmd.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
            cmd.StartInfo = cmdsi;
            cmd.StartInfo.CreateNoWindow = true;
            // Every caller's text starts with /C, so cmd.exe runs the single route command and
            // then exits.
            cmd.StartInfo.Arguments = command;
            cmd.StartInfo.Verb = "runas";
            cmd.Start();
            cmd.Dispose();
        }

        /// <summary>
        /// Called through ServiceBase disposal; only the designer container is disposed before the
        /// base class.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Sets ServiceName to "Service1", which differs from the name the installer registers.
        /// </summary>
        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
            this.ServiceName = "Service1";
        }
    }
}
