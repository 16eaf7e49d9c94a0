// Stand-in for the Atom VPN SDK's models (see README.md): only the members that VPNManager uses,
// and those the inventory file fills in.
using System.Collections.Generic;
using Atom.Core.Models;
using Atom.SDK.Core.Enumerations.AtomShield;

namespace Atom.Core.Models
{
    public class Country
    {
        public string Name { get; set; }
        public string ISOCode { get; set; }
        public string CountrySlug { get; set; }
        public List<City> Cities { get; set; } = new List<City>();
        public int Latency { get; set; }
        public bool IsSmartDialingSupported { get; set; }

        public override string ToString() => ISOCode;
    }

    public class City
    {
        public string Name { get; set; }
    }

    public class Protocol
    {
        public string ProtocolSlug { get; set; }
        public string Name { get; set; }
    }
}

namespace Atom.SDK.Core.Models
{
    public record Credentials(string Username, string Password);

    public record DedicatedDNS(string DNS, Protocol Protocol, string DedicatedIP);

    public class Location
    {
        public Country Country { get; set; }
    }

    public class ConnectionDetails
    {
        public Country Country { get; set; }
        public City City { get; set; }
        public Protocol Protocol { get; set; }
        public bool AllowLocalNetworkTraffic { get; set; }
    }

    public class AtomShieldData
    {
        public int BlockerCount { get; set; }
    }

    public class VPNProperties
    {
        public VPNProperties(Country country, Protocol protocol)
        {
            Country = country;
            Protocol = protocol;
        }

        public VPNProperties(List<DedicatedDNS> dedicatedDNSList, Protocol protocol)
        {
            DedicatedDNSList = dedicatedDNSList;
            Protocol = protocol;
        }

        public Country Country { get; }
        public List<DedicatedDNS> DedicatedDNSList { get; }
        public Protocol Protocol { get; }
        public Protocol SecondaryProtocol { get; set; }
        public Protocol TertiaryProtocol { get; set; }
        public bool UseOptimization { get; set; }
        public bool UseSmartDialing { get; set; }
        public bool EnableProtocolSwitch { get; set; }
        public bool UseFailover { get; set; }
        public bool AllowLocalNetworkTraffic { get; set; }
        public bool UseTunnelAdapterForOpenVPNDialing { get; set; }
        public bool AutomaticPort { get; set; }
        public bool DoCheckInternetConnectivity { get; set; }
        public bool EnableDNSLeakProtection { get; set; }
        public bool EnableIPv6LeakProtection { get; set; }
        public bool EnableIKS { get; set; }
        public List<AtomShieldFeatureType> AtomShieldFeatures { get; set; }
    }
}
