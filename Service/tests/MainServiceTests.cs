/*
 * Starts and stops MainService through a subclass that exposes OnStart and OnStop. Before each
 * start it writes the switch, adapter and allowed-address settings under the config key. It then
 * compares the route commands that the cmd stub logs with lists built from this machine's real
 * default gateway. The static constructor prepares the scratch folder, the registry path and PATH
 * once for the run, and each test's constructor empties the config key and gives the stub a fresh
 * log file. Logged polls that file and then waits one more second, so both missing and surplus
 * commands fail the order-insensitive comparison.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using Microsoft.Win32;
using Xunit;

namespace Service.Tests
{
    /// <summary>
    /// Runs MainService through OnStart and OnStop as the service host does, with stubs/cmd.exe
    /// first on PATH (it logs each route command) and Mono's HKLM kept in a scratch folder.
    /// </summary>
    public class MainServiceTests : IDisposable
    {
        const string ConfigKey = @"SOFTWARE\EvtaNor Connector\Config";
        /// <summary>
        /// One folder per test run, holding the registry and every test's log.
        /// </summary>
        static readonly string Scratch = Path.Combine(Path.GetTempPath(), "jalviza-tests-" + Guid.NewGuid().ToString("N"));
        static readonly string NL = Environment.NewLine;

        static MainServiceTests()
        {
            Directory.CreateDirectory(Scratch);
            // Set in the static constructor, which runs before any instance constructor touches
            // Registry.LocalMachine.
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(Scratch, "registry"));
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(dir, "stubs", "cmd.exe")))
            {
                // BaseDirectory ends with a separator, and GetDirectoryName of "/a/b/" is "/a/b",
                // so without the trim the first step would not go up a level.
                dir = Path.GetDirectoryName(dir.TrimEnd(Path.DirectorySeparatorChar));
            }
            // Prepended so that cmd, as the service starts it, resolves to the stub ahead of any
            // other cmd on PATH.
            Environment.SetEnvironmentVariable("PATH", Path.Combine(dir, "stubs") + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
        }

        class TestService : MainService
        {
            public void Start() { OnStart(new string[0]); }
            /// <summary>
            /// new hides the inherited Stop, so service.Stop() here calls OnStop directly.
            /// </summary>
            public new void Stop() { OnStop(); }
        }

        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets its own log file and its
        /// own service.
        /// </summary>
        readonly string log = Path.Combine(Scratch, Guid.NewGuid().ToString("N") + ".log");
        readonly TestService service = new TestService();

        public MainServiceTests()
        {
            // With false, an absent key throws nothing; every test starts with no settings, which
            // the null case of the theory relies on.
            Registry.LocalMachine.DeleteSubKeyTree(ConfigKey, false);
            Environment.SetEnvironmentVariable("CMD_STUB_LOG", log);
        }

        // The service's ten-second timer outlives a test; with the switch off its ticks do nothing.
        public void Dispose() { service.isblock_work = false; }

        /// <summary>The system's default route: { adapter name, gateway }.</summary>
        static string[] DefaultRoute()
        {
            foreach (string line in File.ReadAllLines("/proc/net/route").Skip(1))
            {
                string[] f = line.Split(new[] { '\t', ' ' }, StringSplitOptions.RemoveEmptyEntries);
                // The columns are interface, destination and gateway, in little-endian hex; a
                // destination of 0 with a nonzero gateway is the default route.
                if (f[1] == "00000000" && f[2] != "00000000")
                {
                    // IPAddress(long) takes the low byte as the first octet, so the gateway
                    // "0101A8C0" gives 192.168.1.1.
                    return new[] { f[0], new IPAddress(Convert.ToInt64(f[2], 16)).ToString() };
                }
            }
            throw new InvalidOperationException("this machine has no default route");
        }

        static void SetConfig(string name, string value)
        {
            using (RegistryKey rk = Registry.LocalMachine.CreateSubKey(ConfigKey)) { rk.SetValue(name, value); }
        }

        /// <summary>The logged commands, once there are at least count of them (bounded wait).</summary>
        string[] Logged(int count)
        {
            Func<string[]> read = () => File.Exists(log) ? File.ReadAllLines(log) : new string[0];
            // Polls every 100 ms for about ten seconds at most; the extra second after the loop
            // lets surplus commands arrive too, and for a count of 0 it is the only wait.
            for (int i = 0; i < 100 && read().Length < count; i++)
            {
                Thread.Sleep(100);
            }
            Thread.Sleep(1000);
            return read();
        }

        static string[] BlockCommands(string g, params string[] allowed)
        {
            // Three commands plus one per allowed address: two allowed addresses give five, as
            // Logged(5) expects.
            return new[] { "/C route delete 0.0.0.0 " + g, "/C route add 203.0.113.10 " + g, "/C route add 203.0.113.11 " + g }
                .Concat(allowed.Select(ip => "/C route add " + ip + " " + g)).ToArray();
        }

        static void AssertSameCommands(string[] expected, string[] actual)
        {
            // Both sides are sorted, so order does not matter, but duplicates and extras do.
            Assert.Equal(expected.OrderBy(c => c), actual.OrderBy(c => c));
        }

        [Fact]
        public void Start_with_switch_on_pins_servers_and_allowed_list_to_the_default_gateway()
        {
            string g = DefaultRoute()[1];
            SetConfig("isservice_block", "1");
            // The blank line and the trailing newline must give no route, since only two allowed
            // routes are expected.
            SetConfig("non_block_ips", "198.51.100.7" + NL + NL + "198.51.100.8" + NL);

            service.Start();

            AssertSameCommands(BlockCommands(g, "198.51.100.7", "198.51.100.8"), Logged(5));
            // Start also stores the gateway it replaced as old_def_gateway.
            Assert.Equal(g, Registry.LocalMachine.OpenSubKey(ConfigKey).GetValue("old_def_gateway"));
        }

        [Theory]
        [InlineData(null)]
        [InlineData("0")]
        public void Start_with_switch_missing_or_off_changes_no_route(string value)
        {
            // null: the service's key is not there at all.
            if (value != null)
            {
                SetConfig("isservice_block", value);
                SetConfig("non_block_ips", "198.51.100.7");
            }

            service.Start();

            Assert.Empty(Logged(0));
        }

        [Fact]
        public void Start_with_the_adapter_that_holds_the_gateway_blocks_through_it()
        {
            string[] route = DefaultRoute();
            SetConfig("isservice_block", "1");
            SetConfig("non_block_in", route[0]);
            SetConfig("non_block_ips", "198.51.100.7");

            service.Start();

            AssertSameCommands(BlockCommands(route[1], "198.51.100.7"), Logged(4));
        }

        [Fact]
        public void Start_and_stop_with_an_adapter_that_is_not_there_change_no_route()
        {
            SetConfig("isservice_block", "1");
            SetConfig("non_block_in", "no-such-adapter");
            SetConfig("non_block_ips", "198.51.100.7");

            service.Start();
            service.Stop();

            Assert.Empty(Logged(0));
        }

        [Fact]
        public void Stop_after_blocking_removes_host_routes_and_restores_the_default_route()
        {
            string g = DefaultRoute()[1];
            SetConfig("isservice_block", "1");
            SetConfig("non_block_ips", "198.51.100.7");
            service.Start();
            string[] started = Logged(4);

            service.Stop();

            // Logged counts every line in the log, so the start lines are skipped to leave only
            // those of Stop.
            string[] stopped = Logged(8).Skip(started.Length).ToArray();
            AssertSameCommands(new[] {
                "/C route delete 203.0.113.10 " + g, "/C route delete 203.0.113.11 " + g,
                "/C route delete 198.51.100.7 " + g, "/C route add 0.0.0.0 mask 0.0.0.0 " + g + " metric 10" }, stopped);
        }

        [Fact]
        public void Allowed_entry_with_a_cmd_operator_gets_no_route()
        {
            string g = DefaultRoute()[1];
            SetConfig("isservice_block", "1");
            // The entry containing & gets no route, while the plain one does.
            SetConfig("non_block_ips", "198.51.100.9&x" + NL + "198.51.100.7");

            service.Start();

            AssertSameCommands(BlockCommands(g, "198.51.100.7"), Logged(4));
        }
    }
}
