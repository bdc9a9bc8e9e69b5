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

            int num = bytes[1] >> 5;
            if (num < 0 || num > 7)
            {
                throw new ArgumentException(string.Format("Invalid Filter Value {0}", num));
            }

            int num2 = (bytes[1] >> 2) & 7;
            if (num2 < 0 || num2 > 6)
            {
                throw new ArgumentException(string.Format("Invalid Partition Value {0}", num2));
            }

            // The prefix starts in the low 2 bits of byte 1, after 8 header, 3 filter and 3
            // partition bits. Whole bytes are appended while 8 or more bits remain, then the top
            // bits of the next byte. For partition 5 (24 bits) that is 2 bits, bytes 2 and 3, then
            // the top 6 bits of byte 4.
            int num3 = this.companyPrefixBits[num2] - 2;
            long num4 = bytes[1] & 3;
            int index = 2;
            while (num3 > 0)
            {
                if (num3 >= 8)
                {
                    num4 <<= 8;
                    num4 |= bytes[index++];
                    num3 -= 8;
                }
                else
                {
                    num4 <<= num3;
                    int num8 = bytes[index] >> (8 - num3);
                    num4 |= checked((byte) num8);
                    break;
                }
            }

            // In that example num3 is 6, so the low 2 bits of byte 4 start the item reference,
            // followed by bytes 5 and 6 and the top 2 bits of byte 7. When the prefix ends on a
            // byte boundary (partition 2), num3 is 0 and the whole next byte is taken.
            int num5 = 8 - num3;
            int num7 = (bytes[index] >> num5) << num5;
            long num6 = bytes[index++] ^ num7;
            int num9 = this.itemReferenceBits[num2] - num5;
            while (num9 > 0)
            {
                if (num9 >= 8)
                {
                    num6 <<= 8;
                    num6 |= bytes[index++];
                    num9 -= 8;
                }
                else
                {
                    num6 <<= num9;
                    int num10 = bytes[index] >> (8 - num9);
                    num6 |= checked((byte) num10);
                    break;
                }
            }

            // The serial is the last 38 bits, the low 6 bits of byte 7 plus bytes 8 to 11. This
            // offset is fixed because each table pair totals 44 bits.
            long num11 = bytes[7] & 63;
            for (int i = 8; i < 12; i++)
            {
                num11 <<= 8;
                num11 |= bytes[i];
            }

            // Padding to 12 - partition and 1 + partition digits keeps the combined length at 13,
            // which the Sgtin96Tag constructor requires; partition 5 gives 7 and 6 digits.
            return new Sgtin96Tag(num, num4.ToString().PadLeft(12 - num2, '0'),
                num6.ToString().PadLeft(1 + num2, '0'), num11);
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public int GetProcessName()
        {
            // Same value as the header byte BuildFromTag requires.
            return 0x30;
        }

        public Sgtin96Decoder()
        {
            this.companyPrefixBits = new int[] {40, 0x25, 0x22, 0x1e, 0x1b, 0x18, 20};
            this.itemReferenceBits = new int[] {4, 7, 10, 14, 0x11, 20, 0x18};
        }
    }
}
