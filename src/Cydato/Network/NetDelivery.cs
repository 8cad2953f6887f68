/*
 * Declares network enums: connection status, the kinds of incoming message from debug output
 * through discovery, data and status changes, and the delivery method.
 */
namespace Cydato.Network
{
    enum NetConnectionStatus
    {
        Connected = 1,
        Disconnected = 0
    }

    enum NetIncomingMessageType
    {
        VerboseDebugMessage,
        DebugMessage,
        WarningMessage,
        ErrorMessage,

        DiscoveryRequest,
        DiscoveryResponse,

        Data,

        StatusChanged,
    }

    enum NetDeliveryMethod
    {
        ReliableOrdered
    }
}
