/*
 * Pairs raw payload bytes with the response code that classifies them.
 */
namespace Payloads
{
    /// <summary>
    /// A payload together with the response code that describes it.
    /// </summary>
    internal struct TypedPayload
    {
        public Codes.ResponseCode Kind;
        /// <summary>
        /// This field is null in a default-initialized instance, because struct fields start
        /// zeroed.
        /// </summary>
        public byte[] Data;
    }
}
