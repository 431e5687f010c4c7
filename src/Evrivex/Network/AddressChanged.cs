/*
 * Static helpers that add or remove a handler on the framework's
 * NetworkChange.NetworkAddressChanged event; removal needs the same delegate that was added.
 */
using System.Net.NetworkInformation;

namespace Evrivex.Network
{

    public class AddressChanged
    {

        public static void Subscribe(NetworkAddressChangedEventHandler callback)
        {
            NetworkChange.NetworkAddressChanged += callback;
        }

        public static void Unsubscribe(NetworkAddressChangedEventHandler callback)
        {
            NetworkChange.NetworkAddressChanged -= callback;
        }

    }
}
