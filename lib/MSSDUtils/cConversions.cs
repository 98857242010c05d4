using System;
using System.Globalization;

namespace MSSDUtils
{
    /// <summary>
    /// Conversions between text and values
    /// </summary>
    public static class cConversions
    {
        /// <summary>
        /// Sortable date and time stamp that can stand in a file name. bOption is kept as the
        /// callers pass it: no file says what it selects.
        /// </summary>
        public static string sysDateToStringStamp(DateTime dtDate, bool bOption)
        {
            return dtDate.ToString("yyyyMMddHHmmssfff", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// TRF decimal, invariant culture. Empty gives 0.
        /// </summary>
        public static decimal sysStringToDecimal(string sValue)
        {
            if (sValue == "")
            {
                return 0;
            }
            return decimal.Parse(sValue, NumberStyles.Float, CultureInfo.InvariantCulture);
        }
    }
}
