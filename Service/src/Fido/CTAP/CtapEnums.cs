namespace Fido.CTAP
{
    /// <summary>
    /// CTAPHID command bytes, with the initialization bit (0x80) already set.
    /// </summary>
    public enum CtapHidCmd : byte
    {
        CTAPHID_PING = 0x81,
        CTAPHID_MSG = 0x83,
        CTAPHID_INIT = 0x86,
        CTAPHID_CBOR = 0x90,
        CTAPHID_CANCEL = 0x91,
        CTAPHID_KEEPALIVE = 0xBB,
        CTAPHID_ERROR = 0xBF
    }

    public enum CtapStatusCode : byte
    {
        CTAP1_ERR_INVALID_COMMAND = 0x01,
        CTAP1_ERR_TIMEOUT = 0x05,
        CTAP2_ERR_OPERATION_DENIED = 0x27,
        CTAP2_ERR_KEEPALIVE_CANCEL = 0x2D
    }

    /// <summary>
    /// The authenticator API command byte that starts a CTAPHID_CBOR payload.
    /// </summary>
    public enum CborSubCommands : byte
    {
        MakeCredential = 0x01,
        GetAssertion = 0x02,
        GetInfo = 0x04,
        ClientPin = 0x06
    }

    public enum KeepaliveType : byte
    {
        PROCESSING = 1,
        UPNEEDED = 2
    }
}
