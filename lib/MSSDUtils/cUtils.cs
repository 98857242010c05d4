namespace MSSDUtils
{
    /// <summary>
    /// Text file reading helpers
    /// </summary>
    public static class cUtils
    {
        /// <summary>
        /// Next non-empty line of sContent from iCol, without its line break (CRLF or LF).
        /// Advances iCol past the line and iLin by the lines read. "" when the content is used up.
        /// </summary>
        public static string fGetLine(string sContent, ref int iCol, ref int iLin)
        {
            string sLine = "";
            while (sLine == "" && iCol < sContent.Length)
            {
                int iEnd = sContent.IndexOf('\n', iCol);
                if (iEnd == -1)
                {
                    iEnd = sContent.Length;
                }
                sLine = sContent.Substring(iCol, iEnd - iCol).TrimEnd('\r');
                iCol = iEnd + 1;
                iLin = iLin + 1;
            }
            return sLine;
        }
    }
}
