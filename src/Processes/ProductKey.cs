/*
 * Base of the product keys decoded from a tag. ParseTag turns the tag's hex text into bytes and
 * hands them to the tag builder registered under the header byte.
 */
namespace Processes
{
    using System;
    using Abstractions;
    using Conversion;
    using Registry;
    internal abstract class ProductKey
    {
        internal abstract string ProductCode { get; }
        internal abstract string GetPayloadText();
        internal abstract string GetDisplayName();
        internal abstract string GetLookupKey();
        internal static ProductKey ParseTag(string tag)
        {
            byte[] bytes = HexConverter.ToBytes(tag);
            IProcessTagBuilder builder =
                new ProcessorRegistry<IProcessTagBuilder, int>(typeof(ProductKey).Assembly).Get(bytes[0]);
            if (builder == null)
            {
                throw new ArgumentException(string.Format("No builder for header {0}", bytes[0]));
            }
            return builder.BuildFromTag(bytes);
        }
    }
}
