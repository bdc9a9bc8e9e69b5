/*
 * The status byte of a reply, the reader's verify mode and the session state.
 */
namespace States
{
    internal enum StatusCode : byte
    {
        Success = 0x00,
        FrequencyLimitFault = 0x01,
        ChecksumFault = 0x02,
        LengthFault = 0x03,
        InvalidParameter = 0x04,
        FlashParameterError = 0x05,
        InvalidAntennaPort = 0x06
    }
    internal enum ReadMode
    {
        Idle,
        Verifying
    }
    internal enum SessionState
    {
        NotDefined,
        Sale,
        Return
    }
}
