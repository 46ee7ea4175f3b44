/*
 * Names the client's possible states; None, being first, is the default value.
 */
namespace PairingToolGuiClient
{
    public enum ApplicationStatus
    {
        None,
        CheckingThePairedDevice,
        Active,
        Deactive,
        ObrReady,
        Downloading,
        Disabling,
        Enabling,
        Loading
    }
}
