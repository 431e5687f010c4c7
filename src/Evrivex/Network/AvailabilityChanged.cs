/*
 * Static helpers that add or remove a handler on the framework's
 * NetworkChange.NetworkAvailabilityChanged event; pass the same delegate to Unsubscribe that was
 * given to Subscribe.
 */
using System.Net.NetworkInformation;

namespace Evrivex.Network
{
    public class AvailabilityChanged
    {

        public static void Subscribe(NetworkAvailabilityChangedEventHandler callback)
        {
            NetworkChange.NetworkAvailabilityChanged += callback;
        }

        public static void Unsubscribe(NetworkAvailabilityChangedEventHandler callback)
        {
            NetworkChange.NetworkAvailabilityChanged -= callback;
        }

    }
}
