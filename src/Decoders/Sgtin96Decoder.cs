/*
 * Decodes a 12-byte 96-bit tag, given as bytes or as hex text, into a Sgtin96Tag by reading bit
 * fields in order: header, filter, partition, company prefix, item reference and serial number.
 * The partition value selects the widths of the prefix and item reference from the two constructor
 * tables, and it also sets how many digits each is padded to.
 */
namespace Decoders
{
    using System;
    using Abstractions;
    using Conversion;
    using ProcessNames;
    using Processes;
    using Sgtin96;

    internal class Sgtin96Decoder : IProcessTagBuilder, IProcessNameProvider<int>
    {
        private readonly int[] companyPrefixBits;
        private readonly int[] itemReferenceBits;

        public ProductKey BuildFromTag(string tagHex)
        {
            return this.BuildFromTag(HexConverter.ToBytes(tagHex));
        }

        public ProductKey BuildFromTag(byte[] bytes)
        {
            if (bytes == null)
            {
                throw new ArgumentNullException("bytes");
            }

            if (bytes.Length != 12)
            {
                throw new ArgumentException("EPC-96 Tag Identifiers must be exactly 12 bytes");
            }

            if (bytes[0] != 48)
            {
                throw new ArgumentException("Invalid header");
            }

            int filter = bytes[1] >> 5;
            if (filter < 0 || filter > 7)
            {
                throw new ArgumentException(string.Format("Invalid Filter Value {0}", filter));
            }

            int partition = (bytes[1] >> 2) & 7;
            if (partition < 0 || partition > 6)
            {
                throw new ArgumentException(string.Format("Invalid Partition Value {0}", partition));
            }

            // The prefix starts in the low 2 bits of byte 1, after 8 header, 3 filter and 3
            // partition bits. Whole bytes are appended while 8 or more bits remain, then the top
            // bits of the next byte. For partition 5 (24 bits) that is 2 bits, bytes 2 and 3, then
            // the top 6 bits of byte 4.
            int prefixBitsLeft = this.companyPrefixBits[partition] - 2;
            long companyPrefix = bytes[1] & 3;
            int index = 2;
            while (prefixBitsLeft > 0)
            {
                if (prefixBitsLeft >= 8)
                {
                    companyPrefix <<= 8;
                    companyPrefix |= bytes[index++];
                    prefixBitsLeft -= 8;
                }
                else
                {
                    companyPrefix <<= prefixBitsLeft;
                    companyPrefix |= (byte) (bytes[index] >> (8 - prefixBitsLeft));
                    break;
                }
            }

            // In that example prefixBitsLeft is 6, so the low 2 bits of byte 4 start the item
            // reference, followed by bytes 5 and 6 and the top 2 bits of byte 7. When the prefix
            // ends on a byte boundary (partition 2), prefixBitsLeft is 0 and the whole next byte
            // is taken.
            int itemBitsInByte = 8 - prefixBitsLeft;
            int prefixPart = (bytes[index] >> itemBitsInByte) << itemBitsInByte;
            long itemReference = bytes[index++] ^ prefixPart;
            int itemBitsLeft = this.itemReferenceBits[partition] - itemBitsInByte;
            while (itemBitsLeft > 0)
            {
                if (itemBitsLeft >= 8)
                {
                    itemReference <<= 8;
                    itemReference |= bytes[index++];
                    itemBitsLeft -= 8;
                }
                else
                {
                    itemReference <<= itemBitsLeft;
                    itemReference |= (byte) (bytes[index] >> (8 - itemBitsLeft));
                    break;
                }
            }

            // The serial is the last 38 bits, the low 6 bits of byte 7 plus bytes 8 to 11. This
            // offset is fixed because each table pair totals 44 bits.
            long serial = bytes[7] & 63;
            for (int i = 8; i < 12; i++)
            {
                serial <<= 8;
                serial |= bytes[i];
            }

            // Padding to 12 - partition and 1 + partition digits keeps the combined length at 13,
            // which the Sgtin96Tag constructor requires; partition 5 gives 7 and 6 digits.
            return new Sgtin96Tag(filter, companyPrefix.ToString().PadLeft(12 - partition, '0'),
                itemReference.ToString().PadLeft(1 + partition, '0'), serial);
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public int GetProcessName()
        {
            // Same value as the header byte BuildFromTag requires.
            return 0x30;
        }

        public Sgtin96Decoder()
        {
            this.companyPrefixBits = new int[] {40, 37, 34, 30, 27, 24, 20};
            this.itemReferenceBits = new int[] {4, 7, 10, 14, 17, 20, 24};
        }
    }
}
