using System;

namespace MSSDUtils
{
    /// <summary>
    /// String helpers for the TRF text format and the SQL the program builds
    /// </summary>
    public static class cStrings
    {
        //TRF record markers: STX type SEP table SEP field ... ETX. Chars, so that IndexOf
        //compares them ordinally: culture comparison ignores control characters.
        public const char sMSSSTX = (char)2;
        public const char sMSSETX = (char)3;
        public const char sMSSSEP = '|';

        /// <summary>
        /// SQL string literal: quotes doubled, wrapped in quotes
        /// </summary>
        public static string sysQuotedStr(string sValue)
        {
            return "'" + sValue.Replace("'", "''") + "'";
        }

        /// <summary>
        /// First iLength characters, the whole string when shorter
        /// </summary>
        public static string sysLeft(string sValue, int iLength)
        {
            return sValue.Length <= iLength ? sValue : sValue.Substring(0, iLength);
        }

        /// <summary>
        /// The rest of the string from the 0-based iStart
        /// </summary>
        public static string sysMiddle(string sValue, int iStart)
        {
            return iStart >= sValue.Length ? "" : sValue.Substring(iStart);
        }

        /// <summary>
        /// Occurrences of sFind in sValue
        /// </summary>
        public static int sysStringCount(string sValue, string sFind)
        {
            int iCount = 0;
            int iPos = sValue.IndexOf(sFind, StringComparison.Ordinal);
            while (iPos >= 0)
            {
                iCount = iCount + 1;
                iPos = sValue.IndexOf(sFind, iPos + sFind.Length, StringComparison.Ordinal);
            }
            return iCount;
        }

        /// <summary>
        /// The iField-th (1-based) field of sValue separated by cSep, "" past the end
        /// </summary>
        public static string sysExtractString(string sValue, int iField, char cSep)
        {
            string[] sFields = sValue.Split(cSep);
            return iField <= sFields.Length ? sFields[iField - 1] : "";
        }
    }
}
