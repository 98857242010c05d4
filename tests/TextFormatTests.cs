/*
 * Checks the TRF text helpers: line reading over mixed line breaks, field extraction by separator,
 * and a record written by pCreateTRFLine and parsed back field by field under a culture whose
 * decimal separator is a comma.
 */
using System.Data;
using System.Globalization;
using MSSDatabase;
using MSSDefinitions;
using MSSDUtils;
using Xunit;

namespace MSSLibrary.Tests
{
    public class TextFormatTests
    {
        [Fact]
        public void fGetLine_ReadsCrLfAndLfLines_SkippingBlankOnes()
        {
            // The two blank lines are read as "" and skipped, so reaching "third" counts five
            // lines: first, second, two blanks, third.
            string sContent = "first\r\nsecond\n\n\r\nthird";
            int iCol = 0;
            int iLin = 0;

            Assert.Equal("first", cUtils.fGetLine(sContent, ref iCol, ref iLin));
            Assert.Equal("second", cUtils.fGetLine(sContent, ref iCol, ref iLin));
            Assert.Equal("third", cUtils.fGetLine(sContent, ref iCol, ref iLin));
            Assert.Equal(5, iLin);
            // iCol is now past the end, so the loop does not run.
            Assert.Equal("", cUtils.fGetLine(sContent, ref iCol, ref iLin));
        }

        [Fact]
        public void sysExtractString_GivesTheNthFieldOfARecord()
        {
            string sRecord = "001|Ana||10.5";

            Assert.Equal("001", cStrings.sysExtractString(sRecord, 1, cStrings.sMSSSEP));
            // "||" yields an empty third field, and field 5 lies past the four fields.
            Assert.Equal("", cStrings.sysExtractString(sRecord, 3, cStrings.sMSSSEP));
            Assert.Equal("10.5", cStrings.sysExtractString(sRecord, 4, cStrings.sMSSSEP));
            Assert.Equal("", cStrings.sysExtractString(sRecord, 5, cStrings.sMSSSEP));
        }

        [Fact]
        public void pCreateTRFLine_ReadsBackAsPLoadTRFReadsIt()
        {
            cTestData.pLoadDefinitions();
            // pt-PT would write 1234,56; pCreateTRFLine formats with the invariant culture, giving
            // 1234.56 for sysStringToDecimal.
            CultureInfo.CurrentCulture = CultureInfo.GetCultureInfo("pt-PT");
            DataView dvFields = cTestData.pFields("CLI");
            DataTable dtTable = cDefinitions.pCreateTableStructure(dvFields, "CLI", "14", false);
            DataRow rRow = dtTable.Rows.Add("001", "Zé Maria", 1234.56m);

            string sContent = cDatabase.pCreateTRFLine(dvFields, "A", "CLI", rRow, 0, false) + "\r\n";
            int iCol = 0;
            int iLin = 0;
            string sLine = cUtils.fGetLine(sContent, ref iCol, ref iLin);

            Assert.Equal("A", sLine.Substring(sLine.IndexOf(cStrings.sMSSSTX) + 1, 1));
            Assert.Equal("CLI", sLine.Substring(sLine.IndexOf(cStrings.sMSSSTX) + 3, 3));
            // Offset 7 skips STX, "A", "|", "CLI" and "|" (1+1+1+3+1), and ETX is cut off.
            sLine = sLine.Substring(7, sLine.IndexOf(cStrings.sMSSETX) - 7);
            Assert.Equal("001", cStrings.sysExtractString(sLine, 1, cStrings.sMSSSEP));
            Assert.Equal("Zé Maria", cStrings.sysExtractString(sLine, 2, cStrings.sMSSSEP));
            Assert.Equal(1234.56m, cConversions.sysStringToDecimal(cStrings.sysExtractString(sLine, 3, cStrings.sMSSSEP)));
        }
    }
}
