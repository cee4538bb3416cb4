/*
 * Takes a snapshot of the machine and its network state and decides is_unit_b_s_compatible, along
 * with a list of reasons. CollectStatus builds a CollectedStatus from .NET network interfaces,
 * Windows connection profiles and WMI queries. It links each connection profile to its interface
 * by adapter GUID and then derives the VPN, wireless, Ethernet and virtual-machine flags. Each run
 * ends by raising CollectedStatusChanged with a new object, and nothing carries over between runs
 * except the browser strings. The remaining classes are data holders filled by their constructors
 * or by Collect.
 */
using System;
using System.Collections.Frozen;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows;
using Windows.Networking.Connectivity;
using Windows.Win32.UI.WindowsAndMessaging;
using Path = System.IO.Path;
using Environment = System.Environment;
using System.Windows.Controls;
using System.Diagnostics.Tracing;
using Windows.Networking;
using System.Security.Policy;
using System.Windows.Documents;
using Microsoft.Win32;
using System.Linq.Expressions;

// ToMMoのSupcomに関して使われるStatus情報の取得に関するモジュール
namespace LandaVio
{
    class CollectStatus
    {
        /// <summary>
        /// Raised at the end of every Collect with a new CollectedStatus. After a network change it
        /// is raised on the thread that delivered the NetworkChange event, which need not be the UI
        /// thread.
        /// </summary>
        public event EventHandler<CollectedStatus> CollectedStatusChanged;

        /// <summary>
        /// Copied into each snapshot, so setting it affects only later Collect calls.
        /// </summary>
        public string BrowserVersion { get; set; } = "unknown";
        public string BrowserUserAgent { get; set; } = "unknown";

        /// <summary>
        /// Collect runs here before any caller can attach to CollectedStatusChanged, so the first
        /// snapshot reaches no handler. Subscribers get only later runs unless they call Collect
        /// themselves.
        /// </summary>
        public CollectStatus()
        {
            NetworkChange.NetworkAvailabilityChanged += NetworkAvailabilityChanged;
            NetworkChange.NetworkAddressChanged += NetworkAddressChanged;

            Collect();
        }

        private void NetworkAvailabilityChanged(object sender, NetworkAvailabilityEventArgs e)
        {
            Collect();
        }

        private void NetworkAddressChanged(object sender, EventArgs e)
        {
            Collect();
        }


        private const double HTTP_TIMEOUT = 5.0;
        /// <summary>
        /// Builds and publishes one snapshot in a fixed order: interfaces, connection profiles,
        /// three WMI queries, FillIsVirtualMachine, then the compatibility rules, which read the
        /// flags set by the earlier steps.
        /// </summary>
        public void Collect()
        {
            // 各種情報取得
            var collectedStatus = new CollectedStatus();
            collectedStatus.browser_version = BrowserVersion;
            collectedStatus.browser_user_agent = BrowserUserAgent;

            // The lecture info is used only by the wireless rule below, where a null result makes
            // a wireless connection fail that rule.
            var lectureId = Licensing.CurrentLectureId;
            var lectureInfo = ((App)Application.Current).Licensing.GetLectureInfoForId(lectureId);

            var interfaces = NetworkInterface.GetAllNetworkInterfaces();
            // Every kept interface is recorded whatever its state, but only interfaces that are Up
            // can set the VPN flag.
            foreach (var networkInterface in interfaces)
            {
                if (networkInterface.NetworkInterfaceType == NetworkInterfaceType.Loopback)
                {
                    // ループバックアドレスは代表的なアドレッシングには向かない
                    continue;
                }

                // Matched by description prefix, so any adapter whose description begins with this
                // text is left out of the snapshot entirely.
                if (networkInterface.Description.StartsWith("Microsoft Wi-Fi Direct Virtual Adapter"))  // VPNとかだとHyper-V仮装NICの代わりに使われるぽいが、Upになることがあるらしい
                {
                    continue;
                }

                var collectedNetworkInterface = new CollectedNetworkInterface(networkInterface);
                collectedStatus.network_interfaces.Add(collectedNetworkInterface);

                if (networkInterface.OperationalStatus == OperationalStatus.Up 
                &&   networkInterface.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                {
                    // ループバック要りません
                    switch (networkInterface.NetworkInterfaceType)
                    {
                        case NetworkInterfaceType.Unknown:
                        case NetworkInterfaceType.Ppp:
                        case NetworkInterfaceType.Tunnel:
                            collectedStatus.is_vpn_activated = true;
                            break;

                    }
                    // Checked as a raw numeric type value outside the switch; an Up interface with
                    // this value also sets the VPN flag.
                    if (networkInterface.NetworkInterfaceType == (NetworkInterfaceType)53)
                    {
                        collectedStatus.is_vpn_activated = true;
                    }
                }
            }

            // Fetched once so each profile can be marked as the internet profile by comparing
            // profile names. When it is null, no profile is marked.
            var internetConnectingProfile = Windows.Networking.Connectivity.NetworkInformation.GetInternetConnectionProfile();

            var profiles = Windows.Networking.Connectivity.NetworkInformation.GetConnectionProfiles();
            foreach (var profile in profiles)
            {
                if (profile.GetNetworkConnectivityLevel() == NetworkConnectivityLevel.None)
                {
                    // インターネットに接続しない設定の奴はいらない
                    continue;
                }

                var collectedConnectionProfile = new CollectedConnectionProfile(
                    profile,
                    internetConnectingProfile != null && profile.ProfileName == internetConnectingProfile.ProfileName
                    );
                collectedStatus.connection_profiles.Add(collectedConnectionProfile);

                // Accumulated with OR, so one WLAN or WWAN profile among the kept ones makes the
                // whole snapshot wireless, whether or not it matches an interface.
                collectedStatus.is_connected_via_wireless |= profile.IsWlanConnectionProfile || profile.IsWwanConnectionProfile;


                // A fresh CollectedNetworkInterface is built for each candidate to get its GUID
                // string, so the profile receives its own copy, separate from the one in
                // network_interfaces.
                foreach (var networkInterface in interfaces)
                {
                    var collectedNetworkInterface = new CollectedNetworkInterface(networkInterface);
                    // Both sides are GUIDs formatted by Guid.ToString, so equal strings mean the
                    // same adapter. If no interface matches, network_interface stays null.
                    if (collectedNetworkInterface.network_adapter_id == profile.NetworkAdapter.NetworkAdapterId.ToString())
                    {
                        collectedConnectionProfile.network_interface = collectedNetworkInterface;
                    }
                    else
                    {
                        continue;
                    }

                    switch (networkInterface.NetworkInterfaceType)
                    {
                        case NetworkInterfaceType.Ethernet:
                        case NetworkInterfaceType.FastEthernetT:
                        case NetworkInterfaceType.FastEthernetFx:
                        case NetworkInterfaceType.Wireless80211:
                        case NetworkInterfaceType.GigabitEthernet:
                            // Wireless80211 is in this list, so a Wi-Fi adapter with a MAC address
                            // also counts as Ethernet here; an adapter whose address is an empty
                            // string does not.
                            if (collectedNetworkInterface.physical_address.Length > 0)
                            {
                                collectedStatus.is_connected_via_ethernet = true;
                                collectedStatus.ethernet_physical_address_list.Add(collectedNetworkInterface.physical_address);
                            }
                            break;
                    }
                    // Reached only after a match, so at most one interface is linked and counted
                    // for each profile.
                    break;
                }
            }

            // Each WMI query has its own try block, so one failing query leaves the values from
            // the others intact. Only ManagementException is caught.
            try
            {
                using var searcher = new ManagementObjectSearcher("Select * from Win32_ComputerSystem");
                // If several rows come back, the last row's values are the ones kept.
                foreach (var item in searcher.Get())
                {
                    collectedStatus.machine_manufacturer = item["Manufacturer"]?.ToString();
                    collectedStatus.machine_model = item["Model"]?.ToString();
                    collectedStatus.hypervisor_present = item["HypervisorPresent"]?.ToString();
                    // Convert.ToInt64 turns a null value into 0. The -1 default remains only when
                    // the query returns no rows.
                    collectedStatus.total_physical_memory = Convert.ToInt64(item["TotalPhysicalMemory"]);
                    collectedStatus.system_family = item["SystemFamily"]?.ToString();
                    collectedStatus.system_type = item["SystemType"]?.ToString();
                }
            }
            catch (System.Management.ManagementException e)
            {
                // On failure the text fields carry the error message so the cause shows in the
                // snapshot, and the memory value becomes 0.
                collectedStatus.machine_manufacturer = $"Unknown: " + e.Message;
                collectedStatus.machine_model = $"Unknown: " + e.Message;
                collectedStatus.hypervisor_present = $"Unknown: " + e.Message;
                collectedStatus.total_physical_memory = 0;
                collectedStatus.system_family = $"Unknown: " + e.Message;
                collectedStatus.system_type = $"Unknown: " + e.Message;
            }

            try
            {
                using var searcher = new ManagementObjectSearcher("select * from Win32_Processor");
                foreach (ManagementObject obj in searcher.Get())
                {
                    collectedStatus.cpu_name = obj["Name"].ToString();
                    collectedStatus.cpu_manufacturer = obj["Manufacturer"].ToString();
                    collectedStatus.cpu_description = obj["Description"].ToString();
                }
            }
            catch (System.Management.ManagementException e)
            {
                collectedStatus.cpu_name = $"Unknown: " + e.Message;
                collectedStatus.cpu_manufacturer = $"Unknown: " + e.Message;
                collectedStatus.cpu_description = $"Unknown: " + e.Message;
            }

            try
            {
                using var searcher = new ManagementObjectSearcher("select * from Win32_OperatingSystem ");

                foreach (ManagementObject obj in searcher.Get())
                {
                    // https://learn.microsoft.com/ja-jp/windows/win32/announcements/operating-system-version-changes-for-windows-server-2008-r2-and-windows-7

                    collectedStatus.operating_system_name = obj["Caption"]?.ToString();
                }
            }
            catch (System.Management.ManagementException e)
            {
                collectedStatus.operating_system_name = $"Unknown: " + e.Message;
            }

            // Must run after the WMI blocks, because it reads the manufacturer, model and CPU
            // fields that they fill.
            collectedStatus.FillIsVirtualMachine();

            // Starts as compatible, and each failing rule below clears the flag and appends a
            // reason, so every failure is listed. For example, a virtual machine with no Ethernet
            // link ends with two reasons: the virtual-machine one first, then the Ethernet one.
            collectedStatus.is_unit_b_s_compatible = true;
            if (collectedStatus.is_virtual_machine)
            {
                collectedStatus.is_unit_b_s_compatible = false;
                collectedStatus.unit_b_s_incompatible_reason.Add("This software is running on a virtual machine.");
            }

            if (collectedStatus.is_remote_session)
            {
                collectedStatus.is_unit_b_s_compatible = false;
                collectedStatus.unit_b_s_incompatible_reason.Add("This desktop is connected from a remote session.");
            }

            if (collectedStatus.is_vpn_activated)
            {
                collectedStatus.is_unit_b_s_compatible = false;
                collectedStatus.unit_b_s_incompatible_reason.Add("VPN connection is enabled.");
            }

            // A wireless link is tolerated when lecture info exists for the current lecture id.
            if (collectedStatus.is_connected_via_wireless && lectureInfo == null)
            {
                collectedStatus.is_unit_b_s_compatible = false;
                collectedStatus.unit_b_s_incompatible_reason.Add("Wireless connection is enabled");
            }

            // Only an interface linked to a kept profile, of a listed type and with a MAC address,
            // sets this flag, so this rule depends on the profile loop above.
            if (!collectedStatus.is_connected_via_ethernet)
            {
                collectedStatus.is_unit_b_s_compatible = false;
                collectedStatus.unit_b_s_incompatible_reason.Add("No connection with Ethernet.");
            }

            // With no subscribers, the null-conditional invoke does nothing and the snapshot is
            // dropped.
            CollectedStatusChanged?.Invoke(this, collectedStatus);
        }

    }

    /// <summary>
    /// Its defaults describe a failed call with no message and no response.
    /// </summary>
    class ConnectionResult
    {
        public bool IsSucceeded { get; set; } = false;
        public string? ErrorMessage { get; set; } = null;
        public string? Response { get; set; } = null;
    }

    /// <summary>
    /// The constructor and initializers read values that need no query, and Collect fills in the
    /// rest.
    /// </summary>
    public class CollectedStatus
    {
        public string? cpu_description;

        public string collected_date { get; set; }
        public string software_version { get; set; }

        public string? machine_manufacturer { get; set; }
        public string? machine_model { get; set; }
        public string? hypervisor_present { get; set; }
        public string? system_family { get; set; }
        public string? system_type { get; set; }
        public string? cpu_manufacturer { get; set; }
        public string? cpu_name { get; set; }
        public string? operating_system_name { get; set; }
        public bool is_remote_session { get; set; }
        public List<string>? hostnames { get; set; }
        public bool is_network_available { get; set; }

        public string browser_version { get; set; } = "";
        public string browser_user_agent { get; set; } = "";

        public string machine_name { get; set; } = Environment.MachineName;
        /// <summary>
        /// A value of -1 means no WMI row was read, and 0 means the query failed or returned no
        /// value.
        /// </summary>
        public Int64 total_physical_memory { get; set; } = -1;
        public bool is_virtual_machine { get; set; } = false;
        public bool is_unit_b_s_compatible { get; set; } = false;
        public List<string> unit_b_s_incompatible_reason { get; set; } = new List<string>();

        /// <summary>
        /// These initializers read from Environment each time an object is created.
        /// </summary>
        public OperatingSystem operating_system { get; set; } = Environment.OSVersion;
        public bool is_64bit_process { get; set; } = Environment.Is64BitProcess;
        public bool is_64bit_os { get; set; } = Environment.Is64BitOperatingSystem;
        public Int32 processor_count { get; set; } = Environment.ProcessorCount;
        public Version dotnet_version { get; set; } = Environment.Version;
        public String username { get; set; } = Environment.UserName;
        public String process_path { get; set; } = Environment.ProcessPath;

        public bool is_vpn_activated { get; set; } = false;
        public bool is_connected_via_wireless { get; set; } = false;
        public bool is_connected_via_ethernet { get; set; } = false;
        public List<string> ethernet_physical_address_list { get; set; } = new List<string>();

        public List<CollectedConnectionProfile> connection_profiles { get; set; } = new List<CollectedConnectionProfile>();
        public List<CollectedNetworkInterface> network_interfaces { get; set; } = new List<CollectedNetworkInterface>();

        /// <summary>
        /// Runs on every Collect, so host names, network availability and remote-session state are
        /// read fresh each time.
        /// </summary>
        public CollectedStatus()
        {
            // Local time, down to the second.
            collected_date = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            // The version of the assembly that holds MainWindow, or "unknown" when it has none.
            software_version = typeof(MainWindow).Assembly.GetName().Version?.ToString() ?? "unknown";
            // Keeps only DomainName entries, so address-type host names are left out.
            hostnames = Windows.Networking.Connectivity.NetworkInformation.GetHostNames()
                .Where(x => x.Type == HostNameType.DomainName)
                .Select(x => x.CanonicalName)
                .ToList();
            is_network_available = NetworkInterface.GetIsNetworkAvailable();
            // Nonzero for SM_REMOTESESSION means a remote session, which Collect turns into an
            // incompatibility reason.
            is_remote_session = Windows.Win32.PInvoke.GetSystemMetrics(SYSTEM_METRICS_INDEX.SM_REMOTESESSION) != 0;
        }

        /// <summary>
        /// A case-insensitive substring search over the joined WMI fields. Null fields add nothing,
        /// because concatenating null yields an empty string.
        /// </summary>
        public void FillIsVirtualMachine()
        {
            // For example, a model of "Virtual Machine" becomes "virtual machine" and matches the
            // term "virtual".
            var text = machine_manufacturer?.ToLower() + " " + machine_model?.ToLower() + " "
                + cpu_manufacturer?.ToLower() + " " + cpu_name?.ToLower();

            // Returns at the first term found; otherwise the flag is reset to false, so a repeated
            // call reflects only the current fields.
            foreach (var vmTerm in VirtualMachineRelatedTerms)
            {
                if (text.Contains(vmTerm))
                {
                    is_virtual_machine = true;
                    return;
                }
            }

            is_virtual_machine = false;
        }

        /// <summary>
        /// These are plain substrings, so a term inside a longer word also matches.
        /// </summary>
        static string[] VirtualMachineRelatedTerms = [
            "virtual", "vmware", "qemu", "kvm", "redhat", "parallels" // ...virtual box
        ];
    }

    /// <summary>
    /// A flattened copy of a NetworkInterface taken at construction; later changes to the adapter
    /// do not show in it.
    /// </summary>
    public class CollectedNetworkInterface
    {
        public string? name { get; set; }
        public string? description { get; set; }
        public string? operational_status { get; set; }
        public string? network_interface_type { get; set; }
        public string? physical_address { get; set; }
        public string network_adapter_id = "";
        public List<string> unicast_addresses = new List<string>();
        public List<string> gateway_addresses = new List<string>();
        public bool is_dns_enabled;
        public string? dns_suffix { get; set; }

        public CollectedNetworkInterface(NetworkInterface n)
        {
            name = n.Name;
            description = n.Description;
            operational_status = n.OperationalStatus.ToString();
            network_interface_type = n.NetworkInterfaceType.ToString();
            // n.Id must parse as a GUID, or the Guid constructor throws FormatException, which
            // leaves Collect uncaught. The result is the lowercase hyphenated form that Collect
            // compares.
            network_adapter_id = new Guid(n.Id).ToString();
            dns_suffix = n.GetIPProperties().DnsSuffix;
            is_dns_enabled = n.GetIPProperties().IsDnsEnabled;

            // Each byte is written as two uppercase hex digits joined by colons, so the bytes
            // 0x00, 0x1A, 0x2B give "00:1A:2B". An adapter with no address gives an empty string.
            physical_address = "";
            Byte[] bytes = n.GetPhysicalAddress().GetAddressBytes();
            foreach (Byte b in bytes)
            {
                if (physical_address.Length > 0)
                {
                    physical_address += ":";
                }
                physical_address += b.ToString("X2");
            }

            // Null entries and null addresses are skipped rather than stored.
            foreach (var e in n.GetIPProperties().UnicastAddresses)
            {
                var s = e?.Address?.ToString();
                if (s != null)
                {
                    unicast_addresses.Add(s);
                }
            }

            foreach (var e in n.GetIPProperties().GatewayAddresses)
            // 有線の=>GatewayAddress, 無線の=>Null
            {
                var s = e?.Address?.ToString();
                if (s != null)
                {
                    gateway_addresses.Add(s);
                }
            }
        }
    }

    /// <summary>
    /// A copy of a Windows connection profile; the caller decides whether it is the internet
    /// profile.
    /// </summary>
    public class CollectedConnectionProfile
    {
        public string? name { get; set; }
        public string? network_connectivity_level { get; set; }
        public bool is_wlan_connection_profile { get; set; }
        public bool is_wwan_connection_profile { get; set; }
        public bool is_internet_connection_profile { get; set; }

        public List<string> network_names = new List<string>();
        public string? network_adapter_id;
        public bool can_delete;

        /// <summary>
        /// The constructor leaves this null, and Collect sets it when an interface's GUID equals
        /// network_adapter_id.
        /// </summary>
        public CollectedNetworkInterface? network_interface { get; set; }

        public CollectedConnectionProfile(Windows.Networking.Connectivity.ConnectionProfile profile, bool isInternetConnection)
        {
            name = profile.ProfileName;
            network_connectivity_level = profile.GetNetworkConnectivityLevel().ToString();
            is_wlan_connection_profile = profile.IsWlanConnectionProfile;
            is_wwan_connection_profile = profile.IsWwanConnectionProfile;
            // Copied into a list so the snapshot holds plain strings.
            foreach (var e in profile.GetNetworkNames())
            {
                network_names.Add(e);
            }
            network_adapter_id = profile.NetworkAdapter.NetworkAdapterId.ToString();
            is_internet_connection_profile = isInternetConnection;
            can_delete = profile.CanDelete;
        }
    }


    ///////////////////////////////////////////

    class FastXResult
    {
        /// <summary>
        /// Initialized to an empty FastXVersion, so result and its build string are non-null until
        /// reassigned.
        /// </summary>
        public FastXVersion result { get; set; } = new FastXVersion();
    }
    class FastXVersion
    {
        public string build { get; set; } = "";
    }


}
