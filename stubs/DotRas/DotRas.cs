// Stand-in for DotRas, the wrapper of Windows' remote access service (RAS), a host these machines
// lack: only the members that the client calls. The phone book is kept in memory; a dial starts
// but never completes, since there is no RAS to connect through, so no connection is ever active.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Net;

namespace DotRas
{
    public enum RasVpnStrategy
    {
        Default,
        L2tpOnly
    }

    public enum RasDeviceType
    {
        Vpn
    }

    public enum RasPhoneBookType
    {
        AllUsers
    }

    public enum RasPreSharedKey
    {
        Client
    }

    public sealed class RasHandle
    {
    }

    public sealed class RasDevice
    {
        public static RasDevice GetDeviceByName(string name, RasDeviceType deviceType)
        {
            return new RasDevice();
        }
    }

    public sealed class RasEntryOptions
    {
        public bool UsePreSharedKey { get; set; }
    }

    public sealed class RasEntry
    {
        public string Name { get; private set; }
        public string PhoneNumber { get; set; }
        public RasEntryOptions Options { get; } = new RasEntryOptions();

        public static RasEntry CreateVpnEntry(string name, string phoneNumber, RasVpnStrategy strategy, RasDevice device)
        {
            return new RasEntry { Name = name, PhoneNumber = phoneNumber };
        }

        public bool Update()
        {
            // Returns true without writing anything; in DotRas, Update saves the entry's changes
            // to its phone book.
            return true;
        }

        public bool UpdateCredentials(RasPreSharedKey key, string value)
        {
            return true;
        }
    }

    public sealed class RasEntryCollection
    {
        private readonly Dictionary<string, RasEntry> entries = new Dictionary<string, RasEntry>();

        public RasEntry this[string name] { get { return entries[name]; } }

        public bool Contains(string name)
        {
            return entries.ContainsKey(name);
        }

        public void Add(RasEntry entry)
        {
            entries.Add(entry.Name, entry);
        }
    }

    public sealed class RasPhoneBook
    {
        private static readonly RasEntryCollection all_users = new RasEntryCollection();

        public RasEntryCollection Entries { get; private set; }

        public void Open()
        {
            Entries = all_users;
        }

        public static string GetPhoneBookPath(RasPhoneBookType phoneBookType)
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Microsoft", "Network", "Connections", "Pbk", "rasphone.pbk");
        }
    }

    public sealed class DialCompletedEventArgs : EventArgs
    {
        public bool Cancelled { get; set; }
        public bool TimedOut { get; set; }
        public Exception Error { get; set; }
        public bool Connected { get; set; }
    }

    public sealed class RasConnectionEventArgs : EventArgs
    {
    }

    public sealed class RasDialer
    {
        public string EntryName { get; set; }
        public string PhoneBookPath { get; set; }
        public NetworkCredential Credentials { get; set; }
        /// <summary>
        /// Always false in this stub, whereas in DotRas it is true while an asynchronous dial is in
        /// progress.
        /// </summary>
        public bool IsBusy { get { return false; } }

#pragma warning disable 67 // raised by RAS, which is not here
        public event EventHandler<DialCompletedEventArgs> DialCompleted;
#pragma warning restore 67

        public RasHandle DialAsync()
        {
            return new RasHandle();
        }

        public void DialAsyncCancel()
        {
        }
    }

    public sealed class RasConnection
    {
        public RasHandle Handle { get; private set; }

        public static ReadOnlyCollection<RasConnection> GetActiveConnections()
        {
            return new ReadOnlyCollection<RasConnection>(new List<RasConnection>());
        }

        public void HangUp()
        {
        }
    }

    public sealed class RasConnectionWatcher : Component
    {
        public RasHandle Handle { get; set; }
        public bool EnableRaisingEvents { get; set; }

#pragma warning disable 67 // raised by RAS, which is not here
        public event EventHandler<RasConnectionEventArgs> Connected;
#pragma warning restore 67
    }
}
