/*
 * Lets callers read a message's response code without knowing its concrete type.
 */
namespace Typing
{
    /// <summary>
    /// Exposes the response code of a message.
    /// </summary>
    internal interface ITypedMessage
    {
        Codes.ResponseCode Type { get; }
    }
}
