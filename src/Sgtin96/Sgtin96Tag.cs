/*
 * Holds the decoded fields of a 96-bit tag and derives text forms from them. ProductCode builds 13
 * digits from the item reference's first digit, the company prefix and the rest of the item
 * reference, then appends a weighted check digit. The other overrides place the fields after fixed
 * text. The constructor requires prefix and item reference to have 13 digits together, which the
 * positions read by ProductCode rely on.
 */
namespace Sgtin96
{
    using System;
    using Processes;

    internal class Sgtin96Tag : ProductKey
    {
        private readonly int[] tripleWeightPositions;
        private readonly int[] singleWeightPositions;
        private int filter;
        private string companyPrefix;
        private string itemReference;
        private long serialNumber;

        internal int Filter()
        {
            return filter;
        }

        private void SetFilter(int value)
        {
            filter = value;
        }

        internal string CompanyPrefix()
        {
            return companyPrefix;
        }

        private void SetCompanyPrefix(string value)
        {
            companyPrefix = value;
        }

        internal string ItemReference()
        {
            return itemReference;
        }

        private void SetItemReference(string value)
        {
            itemReference = value;
        }

        internal long SerialNumber()
        {
            return serialNumber;
        }

        private void SetSerialNumber(long value)
        {
            serialNumber = value;
        }


        internal Sgtin96Tag(int filter_, string gs1cpTrunc, string gs1cpIndRef, long serial)
        {
            // Even positions of the 13 digits take weight 3, odd positions weight 1.
            tripleWeightPositions = new int[] {0, 2, 4, 6, 8, 10, 12};
            singleWeightPositions = new int[] {1, 3, 5, 7, 9, 11};
            // A null argument fails here on Length, before any field is set.
            if ((gs1cpTrunc.Length + gs1cpIndRef.Length) != 13)
                throw new ArgumentException(
                    "Invalid GS1CP definition. The combined lengths of the GS1CP trunc and individual reference difference be exactly 13.");
            SetFilter(filter_);
            SetCompanyPrefix(gs1cpTrunc);
            SetItemReference(gs1cpIndRef);
            SetSerialNumber(serial);
        }

        internal override string ProductCode
        {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            get
            {
                string digits = string.Format("{0}{1}{2}", ItemReference()[0], CompanyPrefix(), ItemReference().Substring(1));
                int tripleWeightSum = 0;
                foreach (int position in tripleWeightPositions)
                {
                    tripleWeightSum += int.Parse(digits.Substring(position, 1));
                }

                int singleWeightSum = 0;
                foreach (int position in singleWeightPositions)
                {
                    singleWeightSum += int.Parse(digits.Substring(position, 1));
                }

                // The check digit brings the weighted sum up to a multiple of 10. For
                // 1234567890123 the even digits sum to 29 and the odd to 22, so 3*29+22 = 109, the
                // digit is 1 and the result is 12345678901231.
                int checkDigit = (10 - ((3 * tripleWeightSum) + singleWeightSum) % 10) % 10;
                return string.Format("{0}{1}", digits, checkDigit);
            }
        }

        private int GetPartition()
        {
            // Inverse of the decoder's padding to 1 + partition digits: a 6-digit item reference
            // gives partition 5.
            return (ItemReference().Length - 1);
        }

        internal override string GetPayloadText()
        {
            string str = "nfcpro://urn:hid:GPooioU9l0embR6PSdaVJO9Q7RPxE51IlONf7QcBJ;NaJ-vr0Iou$";
            long itemReference = long.Parse(ItemReference());
            long companyPrefix = long.Parse(CompanyPrefix());
            int partition = this.GetPartition();
            // Serial bits 0 to 35 stay as they are, and bits 36 and 37 are shifted onto the low
            // end of the item reference, which the partition's item reference width puts after the
            // company prefix. Of those 46 bits the low 20 and the next 24 are split off, and the top
            // two become the last two bits of packedFields.
            long serialLow = this.SerialNumber() & 0xfffffffffL;
            long serialHigh = (this.SerialNumber() >> 36) & 3L;
            long itemWithSerialHigh = (itemReference << 2) | serialHigh;
            int itemReferenceBits = new int[] {4, 7, 10, 14, 17, 20, 24}[partition];
            long combined = (companyPrefix << (itemReferenceBits + 2)) | itemWithSerialHigh;
            long low20 = combined & 0xfffffL;
            long middle24 = (combined >> 20) & 0xffffffL;
            long top2 = (combined >> 44) & 3L;
            // Filter, partition and carried bits packed together: filter 1, partition 5 and
            // carried bits 0 give ((1<<3)|5)<<2 = 52.
            int packedFields = (((this.Filter() << 3) | partition) << 2) | (int) top2;
            return string.Format("nfcpro://urn:hid:GPooioU9l0embR6PSdaVJO9Q7RPxE51IlONf7QcBJ;NaJ-vr0Iou$gs1cpidtype;RqhvuziAsGSKuOpRrLboP0IoBlqNI.K4-GK7F1zFgmT8Ds_qHg3bPfFbjr0RLIAa67FRe.xetLoHot-e6grAlOIgDM150DAACY1RNbufv-EGEX9mNWwt0Bw.$gs1cpuid;{0}.$01;{1}{2};{3}{4}", str, packedFields, middle24, low20, serialLow);
        }

        internal override string GetDisplayName()
        {
            return
                $"nfcpro://urn:hid:GPooioU9l0embR6PSdaVJO9Q7RPxE51IlONf7QcBJ;NaJ-vr0Iou${CompanyPrefix()}.${ItemReference()}.${this.SerialNumber()}";
        }

        internal override string GetLookupKey()
        {
            return
                $"nfcpro://urn:hid:GPooioU9l0embR6PSdaVJO9Q7RPxE51IlONf7QcBJ;NaJ-vr0Iou$$v8FhEpNXqD7-Pp04TKYcs16CCNYg8SndTnn_rPO1CSECIO-E44-LU8X0ib8pbiBVuyjVHY7YV05PQ-nUkVM6ic5Ej0$gsi;{this.Filter()}$gs1cpprefix;{this.CompanyPrefix()}$gs1cptrunc;{this.ItemReference()}$gs1cpref;{this.SerialNumber()}";
        }
    }
}
