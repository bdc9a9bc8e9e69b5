/*
 * Carries one tag sighting as event data: the tag identifier, SKU and time seen, fixed at
 * construction and exposed only through read-only properties.
 */
namespace ZALVETIA.Reader
{
    using System;

    public class Item : EventArgs
    {
        private string tagid;
        private string sku;
        private DateTime timeseen;

        /// <summary>
        /// Public construction always throws, so only code in this assembly can create items,
        /// through the internal constructor below.
        /// </summary>
        public Item()
        {
            throw new RFIDException("This constructor is not supported.");
        }

        /// <summary>
        /// Stores the values as given, with no null or format checks.
        /// </summary>
        internal Item(string tagid_, string sku_, DateTime timeseen_)
        {
            this.tagid = tagid_;
            this.sku = sku_;
            this.timeseen = timeseen_;
        }

        public string Tagid
        {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            get { return this.tagid; }
        }

        public string SKU
        {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            get { return this.sku; }
        }

        public DateTime TimeSeen
        {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            get { return this.timeseen; }
        }
    }
}
