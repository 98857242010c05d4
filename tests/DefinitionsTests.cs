/*
 * Checks two library behaviours: pCreateTableStructure turns the DEC field definitions into a
 * DataTable with columns in definition order, decimal for numeric fields, key fields as primary
 * key and FILEPOS appended last; and BO_IniRead rejects a settings file that lacks one required
 * key.
 */
using System.Data;
using System.IO;
using System;
using MSSDatabase;
using MSSDefinitions;
using Xunit;

namespace MSSLibrary.Tests
{
    public class DefinitionsTests
    {
        [Fact]
        public void pCreateTableStructure_GivesTypesKeysAndFilePosLast()
        {
            cTestData.pLoadDefinitions();

            DataTable dtTable = cDefinitions.pCreateTableStructure(cTestData.pFields("DEC"), "DEC", "14", false);

            Assert.Equal(new[] { "DECSER", "DECNDC", "DECTOT", "FILEPOS" }, new[] { dtTable.Columns[0].ColumnName, dtTable.Columns[1].ColumnName, dtTable.Columns[2].ColumnName, dtTable.Columns[3].ColumnName });
            Assert.Equal(typeof(string), dtTable.Columns["DECSER"].DataType);
            Assert.Equal(typeof(decimal), dtTable.Columns["DECNDC"].DataType);
            // The key columns are collected while walking the definitions, so they keep that
            // order; DECTOT is not a key.
            Assert.Equal(new[] { dtTable.Columns["DECSER"], dtTable.Columns["DECNDC"] }, dtTable.PrimaryKey);
        }

        [Fact]
        public void BO_IniRead_MissingKey_IsFalseAndNamesTheKey()
        {
            // BODatabase is the first required key left out, so BO_IniRead stops and reports it.
            cTestData.pWriteSettings("SyncroPath=/tmp", "DefDatabase=def.db", "TRFPassword=key");
            string sMsg = "";

            Assert.False(cDatabase.BO_IniRead(ref sMsg));
            Assert.Contains("BODatabase", sMsg);
            // pWriteException appends the same message to MSSConvertTRF.log beside the executable.
            Assert.Contains(sMsg, File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "MSSConvertTRF.log")));
        }
    }
}
