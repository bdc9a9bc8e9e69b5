/*
 * Big-endian codes of the reader's replies, each the code of the command it answers.
 */
namespace Codes
{
    internal enum ResponseCode
    {
        FirmwareVersion = 0x0201,
        ChannelSetting = 0x0304,
        DemodulatorSetting = 0x0305,
        TagIdentification = 0x5001,
        VerifyProtocol = 0x5002
    }
}
