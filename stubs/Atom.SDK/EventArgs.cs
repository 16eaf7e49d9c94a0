// Stand-in for the Atom VPN SDK's event arguments (see README.md): only the members that VPNManager reads.
using System;
using Atom.SDK.Core.Enumerations;
using Atom.SDK.Core.Enumerations.AtomShield;
using Atom.SDK.Core.Models;

namespace Atom.SDK.Core
{
    public class StateChangedEventArgs : EventArgs
    {
        public VPNState State { get; set; }
    }

    public class ConnectedEventArgs : EventArgs
    {
        public ConnectionDetails ConnectionDetails { get; set; }
    }

    public class DisconnectedEventArgs : EventArgs
    {
        public string Message { get; set; }
    }

    public class ErrorEventArgs : EventArgs
    {
        public string Message { get; set; }
        public Exception Exception { get; set; }
    }

    public class DialErrorEventArgs : ErrorEventArgs
    {
    }

    public class PausedEventArgs : EventArgs
    {
        public VPNState State { get; set; }
    }
}

namespace Atom.SDK.Core.CustomEventArgs
{
    public class UnableToAccessInternetEventArgs : EventArgs
    {
        public string Message { get; set; }
    }

    public class AtomInitializedEventArgs : EventArgs
    {
        public bool IsInitializedSuccessfully { get; set; }
    }

    public class AtomDependenciesMissingEventArgs : EventArgs
    {
    }

    public class PacketsTransmittedEventArgs : EventArgs
    {
        public long BytesReceived { get; set; }
        public long BytesSent { get; set; }
    }
}

namespace Atom.SDK.Core.CustomEventArgs.AtomShield
{
    public class AtomShieldStatusChangedEventArgs : EventArgs
    {
        public AtomShieldStatus Status { get; set; }
    }

    public class AtomShieldDataEventArgs : EventArgs
    {
        public AtomShieldData AtomShieldData { get; set; }
    }
}
