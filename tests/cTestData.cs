/*
 * Builds a temporary SQLite definitions database from the shipped schema plus one version, MS500,
 * with field rows for the CLI and DEC tables. It then writes an ini pointing the program at that
 * file and loads settings and definitions through cDatabase and cDefinitions. pLoadDefinitions
 * must run first, because it sets sFolder and fills the static tables that pFields and pEmptyDB
 * use.
 */
using System;
using System.Data;
using System.IO;
using Microsoft.Data.Sqlite;
using MSSDatabase;
using MSSDefinitions;
using Xunit;

//cDatabase is static: the tests run one at a time
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MSSLibrary.Tests
{
    /// <summary>
    /// Settings and definitions database built from the shipped schema, loaded as the program does
    /// </summary>
    internal static class cTestData
    {
        /// <summary>
        /// Temporary folder created by pLoadDefinitions; it is null before that call.
        /// </summary>
        public static string sFolder;

        /// <summary>
        /// Version MS500: CLI (CLICOD key, CLINOM, CLISAL numeric), DEC (DECSER and DECNDC keys, DECTOT)
        /// </summary>
        public static void pLoadDefinitions()
        {
            sFolder = Directory.CreateTempSubdirectory().FullName;
            string sDefinitions = Path.Combine(sFolder, "def.db");
            // With pooling off, disposing the connection closes the file rather than keeping it
            // open in a pool.
            using (SqliteConnection cnDefinitions = new SqliteConnection("Data Source=" + sDefinitions + ";Pooling=False"))
            {
                cnDefinitions.Open();
                SqliteCommand cmCommand = cnDefinitions.CreateCommand();
                // The CLI rows are inserted in index order 1, 3, 2, so any ordering must come from
                // sorting on FDIdx.
                cmCommand.CommandText = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "MSSConvertTRF.sql"))
                    + "INSERT INTO MSSVersions VALUES ('MS500');"
                    + "INSERT INTO MSSFieldsDefs VALUES ('MS500', 'CLI', 1, 'CLICOD', 'C', 1), ('MS500', 'CLI', 3, 'CLISAL', 'N', 0), ('MS500', 'CLI', 2, 'CLINOM', 'C', 0),"
                    + " ('MS500', 'DEC', 1, 'DECSER', 'C', 1), ('MS500', 'DEC', 2, 'DECNDC', 'N', 1), ('MS500', 'DEC', 3, 'DECTOT', 'N', 0);";
                cmCommand.ExecuteNonQuery();
            }
            // The definitions file also serves as the BO database.
            pWriteSettings("SyncroPath=" + sFolder, "DefDatabase=" + sDefinitions, "BODatabase=" + sDefinitions, "TRFPassword=k'ey");

            string sMsg = "";
            // On failure, the message filled in by BO_IniRead becomes the assertion text.
            Assert.True(cDatabase.BO_IniRead(ref sMsg), sMsg);
            Assert.True(cDatabase.Def_Connect("Error loading definitions"));
            cDefinitions.pLoadMSSVersions(cDatabase.Def_Database);
            // Indexing [0] throws if no MS500 row was loaded.
            cDatabase.drCurrentVersion = new DataView(cDefinitions.dtMSSVersions, "VSVersion = 'MS500'", "", DataViewRowState.CurrentRows)[0];
            cDefinitions.pLoadFieldsDefs(cDatabase.Def_Database, cDatabase.drCurrentVersion.Row);
            // The connection is closed, but the loaded DataTables stay in cDefinitions.
            cDatabase.Def_Database.CloseDatabase();
        }

        public static void pWriteSettings(params string[] sLines)
        {
            File.WriteAllLines(Path.Combine(AppContext.BaseDirectory, "MSSConvertTRF.ini"), sLines);
        }

        public static DataView pFields(string sTableName)
        {
            // For "CLI", this returns CLICOD, CLINOM and CLISAL, sorted by FDIdx as 1, 2 and 3.
            return new DataView(cDefinitions.dtFieldsDefs, "FDVersion = 'MS500' AND FDTableID = '" + sTableName + "'", "FDIdx", DataViewRowState.CurrentRows);
        }

        /// <summary>
        /// A copy of EmptyDB.sdf in the test folder
        /// </summary>
        public static string pEmptyDB(string sFileName)
        {
            string sFile = Path.Combine(sFolder, sFileName);
            // File.Copy throws if the file already exists, so each name works once per folder.
            File.Copy(Path.Combine(AppContext.BaseDirectory, "EmptyDB.sdf"), sFile);
            return sFile;
        }
    }
}
