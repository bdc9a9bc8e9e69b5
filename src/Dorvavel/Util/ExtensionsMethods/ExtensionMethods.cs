/*
 * Converts between DateTime and whole seconds since the Unix epoch, first normalizing the input to
 * UTC with AsUtc and returning UTC-kind results.
 */
namespace Dorvavel.Util.ExtensionsMethods
{
    using System;

    // Collection of DateTime helpers to facilitate conversion to and from
    // Epoch timestamps.
    public static class ExtensionMethods
    {
        /**
         * Converts the specified date time object to its Epoch time equivalent.
         *
         * Epoch time is the number of seconds elapsed since January 1, 1970
         * Coordinated Universal Time.
         *
         * @param datetime the DateTime to be converted
         * @return an <tt>int</tt> representing the specified DateTime's
         * equivalent Epoch timestamp
         */
        public static int ToEpochTimeUtc(this DateTime datetime)
        {
            // Convert.ToInt32 below rounds to nearest with ties to even, so 90.5 seconds becomes
            // 90. It throws OverflowException for spans outside the Int32 range, about 68 years
            // either side of the epoch.
            DateTime epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            
            // Calculate the amount of seconds between given DateTime and the epoch date time
            int epochTimestamp = Convert.ToInt32((AsUtc(datetime) - epoch).TotalSeconds);
            return (epochTimestamp);
        }
        
        /**
         * Converts the specified Epoch timestamp to a <code>DateTime.</code>
         *
         * @param epochTime the int to be converted
         * @return a DateTime corresponding to the specified Epoch int
         */
        public static DateTime ToDateTimeUtc(int epochTime)
        {
            DateTime epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            // Negative values give times before the epoch, and the result keeps Utc kind.
            DateTime date = epoch.AddSeconds(epochTime);
            return (date);
        }

        public static DateTime AsUtc(DateTime date)
        {
            // Local values are shifted to UTC, Unspecified ones are relabelled as UTC without
            // shifting, and Utc ones pass through.
            switch (date.Kind)
            {
                case DateTimeKind.Local:
                    return date.ToUniversalTime();
                case DateTimeKind.Unspecified:
                    return DateTime.SpecifyKind(date, DateTimeKind.Utc);
                case DateTimeKind.Utc:
                    return date;
            }

            throw new InvalidOperationException("Cannot handle DateTimeKind of " + date.Kind);
        }
    }
}
