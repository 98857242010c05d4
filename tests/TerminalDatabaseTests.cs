/*
 * Exercises the terminal database writers through the static cDatabase.Trf_Database connection.
 * Each test connects to a fresh copy of the empty database, writes through cDatabase, reads the
 * result back with raw SQL and closes, because the connection and TRFDataSet are static and
 * outlive the test. Deletes and updates go through rows of the FDELETE and FUPDATE tables, as
 * Drv_CreateKillUpdDelStruct builds them.
 */
using System;
using System.Data;
using System.Text;
using MSSDatabase;
using MSSDefinitions;
using Xunit;

namespace MSSLibrary.Tests
{
    public class TerminalDatabaseTests
    {
        /// <summary>
        /// xUnit creates a new instance for each test, so the definitions are reloaded before each
        /// one; Trf_WriteDeletes and Trf_WriteUpdates read fields from cDefinitions.dtFieldsDefs.
        /// </summary>
        public TerminalDatabaseTests()
        {
            cTestData.pLoadDefinitions();
        }

        /// <summary>
        /// A null table makes ExecuteQuery build a new one from the reader's columns.
        /// </summary>
        private static DataTable pQuery(string sSql)
        {
            DataTable dtTable = null;
            cDatabase.Trf_Database.ExecuteQuery(sSql, ref dtTable);
            return dtTable;
        }

        //DEC rows ("A", 1, 10) and ("A", 2, 20) in a copy of EmptyDB.sdf
        private static void pWriteTwoDEC()
        {
            Assert.True(cDatabase.Trf_Connect(cTestData.pEmptyDB("TRF_A_B.SDF"), "Error", false, true));
            DataTable dtDEC = cDefinitions.pCreateTableStructure(cTestData.pFields("DEC"), "DEC", "14", false);
            string sMsg = "";
            // Values go in column order DECSER, DECNDC, DECTOT, and FILEPOS stays null; Trf_Write
            // copies only the defined fields and creates MSDEC on first use.
            cDatabase.Trf_Write(cTestData.pFields("DEC"), "MS500", "DEC", dtDEC.Rows.Add("A", 1m, 10m), ref sMsg);
            cDatabase.Trf_Write(cTestData.pFields("DEC"), "MS500", "DEC", dtDEC.Rows.Add("A", 2m, 20m), ref sMsg);
        }

        private static DataRow pRecordRow(string sTable, string sKeys, string sField, string sValue)
        {
            cDatabase.TRFDataSet.Tables.Clear();
            cDatabase.Drv_CreateKillUpdDelStruct();
            // Clearing first lets Drv_CreateKillUpdDelStruct rebuild all three tables; a null
            // sField selects FDELETE, where Add fills Table and Keys only.
            return sField == null ? cDatabase.TRFDataSet.Tables["FDELETE"].Rows.Add(sTable, sKeys) : cDatabase.TRFDataSet.Tables["FUPDATE"].Rows.Add(sTable, sKeys, sField, sValue);
        }

        [Fact]
        public void Trf_Write_CreatesTheMissingTable_AndReplacesTheSameKey()
        {
            Assert.True(cDatabase.Trf_Connect(cTestData.pEmptyDB("TRF_A_B.SDF"), "Error", false, true));
            DataTable dtCLI = cDefinitions.pCreateTableStructure(cTestData.pFields("CLI"), "CLI", "14", false);
            string sMsg = "";

            cDatabase.Trf_Write(cTestData.pFields("CLI"), "MS500", "CLI", dtCLI.Rows.Add("001", "Ana", 1m), ref sMsg);
            cDatabase.Trf_Write(cTestData.pFields("CLI"), "MS500", "CLI", dtCLI.Rows.Add("002", "Rui", 2.5m), ref sMsg);
            // Deleting the DataTable row frees key "001" so the next Add raises no constraint
            // error; the database row stays, and INSERT OR REPLACE overwrites it.
            dtCLI.Rows.Find("001").Delete();
            cDatabase.Trf_Write(cTestData.pFields("CLI"), "MS500", "CLI", dtCLI.Rows.Add("001", "Ana Maria", 3.75m), ref sMsg);

            DataTable dtRows = pQuery("SELECT CLICOD, CLINOM, CLISAL FROM MSCLI ORDER BY CLICOD");
            Assert.Equal(2, dtRows.Rows.Count);
            // SQLite returns the NUMERIC 3.75 as a REAL, read back as a double.
            Assert.Equal(new object[] { "001", "Ana Maria", 3.75 }, dtRows.Rows[0].ItemArray);
            cDatabase.Trf_Database.CloseDatabase();
        }

        [Fact]
        public void Trf_WriteDeletes_DeletesTheRowWithTheKeys()
        {
            pWriteTwoDEC();
            string sMsg = "";

            // pKeyCondition splits "A;2" into DECSER = 'A' and DECNDC = '2' in FDIdx order;
            // NUMERIC affinity lets the text '2' match 2.
            Assert.True(cDatabase.Trf_WriteDeletes(pRecordRow("DEC", "A;2", null, null), ref sMsg));

            DataTable dtRows = pQuery("SELECT DECNDC FROM MSDEC");
            Assert.Single(dtRows.Rows);
            // The remaining DECNDC 1 is stored as an INTEGER, read back as a long.
            Assert.Equal(1L, dtRows.Rows[0][0]);
            cDatabase.Trf_Database.CloseDatabase();
        }

        [Fact]
        public void Trf_WriteUpdates_SetsTheField_AndRefusesAnUndefinedOne()
        {
            pWriteTwoDEC();
            string sMsg = "";
            int iTotalInserts = 0;
            StringBuilder sbInsertRows = new StringBuilder();

            // "20.5" is bound as @p0 text and stored as 20.5 through NUMERIC affinity; the keys
            // pick the second row.
            Assert.True(cDatabase.Trf_WriteUpdates(pRecordRow("DEC", "A;2", "DECTOT", "20.5"), ref sMsg, 0, null, "", ref sbInsertRows, ref iTotalInserts));
            // DECXXX is not a DEC field, so the call returns false before any SQL runs and the
            // first row keeps 10.
            Assert.False(cDatabase.Trf_WriteUpdates(pRecordRow("DEC", "A;1", "DECXXX", "1"), ref sMsg, 0, null, "", ref sbInsertRows, ref iTotalInserts));
            Assert.Contains("DECXXX", sMsg);

            DataTable dtRows = pQuery("SELECT DECTOT FROM MSDEC ORDER BY DECNDC");
            // Convert.ToDecimal compares the long 10 and the double 20.5 alike.
            Assert.Equal(new[] { 10m, 20.5m }, new[] { Convert.ToDecimal(dtRows.Rows[0][0]), Convert.ToDecimal(dtRows.Rows[1][0]) });
            cDatabase.Trf_Database.CloseDatabase();
        }

        [Fact]
        public void Trf_Connect_Encrypted_EncryptsAPlainCopyWithTheKey()
        {
            string sFile = cTestData.pEmptyDB("ETRF_A_B.SDF");

            // The plain copy opened with the key is expected to fail as not a database, so
            // Trf_Connect reopens it plainly and rekeys it.
            Assert.True(cDatabase.Trf_Connect(sFile, "Error", true, true));
            cDatabase.Trf_Database.ExecuteNonQuery("INSERT INTO FKILL VALUES (@p0)", "CLI");
            cDatabase.Trf_Database.CloseDatabase();

            Assert.True(cDatabase.Trf_Connect(sFile, "Error", true, false));
            Assert.Equal("CLI", pQuery("SELECT * FROM FKILL").Rows[0][0]);
            // Opening without the key is asserted to succeed; only the first read fails.
            Assert.True(cDatabase.Trf_Connect(sFile, "Error", false, false));
            Assert.ThrowsAny<Exception>(() => pQuery("SELECT * FROM FKILL"));
            cDatabase.Trf_Database.CloseDatabase();
        }
    }
}
