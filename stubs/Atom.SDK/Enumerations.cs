// Stand-in for the Atom VPN SDK's enumerations (see README.md): only the values that VPNManager uses.
namespace Atom.SDK.Core.Enumerations
{
    public enum VPNState
    {
        Connecting,
        Connected,
        Paused,
    }

    // Same members and values as MineLix.Business.PauseVPNTimer
    public enum PauseVPNTimer
    {
        MANUAL = 0,
        MINUTES_5 = 1,
        MINUTES_10 = 2,
        MINUTES_15 = 3,
        MINUTES_20 = 4,
        MINUTES_30 = 5,
        MINUTES_60 = 6,
    }
}

namespace Atom.SDK.Core.Enumerations.AtomShield
{
    public enum AtomShieldFeatureType
    {
        AdBlocking,
        TrackerBlocking,
    }

    public enum AtomShieldStatus
    {
        Establishing,
        Established,
        Disconnected,
        Error,
    }
}
