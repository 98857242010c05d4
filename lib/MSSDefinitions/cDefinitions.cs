using System;
using System.Collections.Generic;
using System.Data;
using MSSDatabase;

namespace MSSDefinitions
{
    /// <summary>
    /// Versions, tables and field definitions of the TRF format, from the definitions database
    /// </summary>
    public static class cDefinitions
    {
        public static DataTable dtMSSVersions = new DataTable("MSSVersions");
        public static DataTable dtVersionTables = new DataTable("MSSVersionTables");
        public static DataTable dtFieldsDefs = new DataTable("MSSFieldsDefs");

        /// <summary>
        /// Loads all versions
        /// </summary>
        public static void pLoadMSSVersions(cSQLiteDatabase dbDefinitions)
        {
            DataTable dtTable = null;
            dbDefinitions.ExecuteQuery("SELECT * FROM MSSVersions", ref dtTable);
            dtMSSVersions = dtTable;
        }

        /// <summary>
        /// Loads the tables of the version in drVersion
        /// </summary>
        public static void pLoadVersionTables(cSQLiteDatabase dbDefinitions, DataRow drVersion)
        {
            DataTable dtTable = null;
            dbDefinitions.ExecuteQuery("SELECT * FROM MSSVersionTables WHERE VTVersion = @p0", ref dtTable, drVersion["VSVersion"].ToString());
            dtVersionTables = dtTable;
        }

        /// <summary>
        /// Loads the fields of the version in drVersion
        /// </summary>
        public static void pLoadFieldsDefs(cSQLiteDatabase dbDefinitions, DataRow drVersion)
        {
            DataTable dtTable = null;
            dbDefinitions.ExecuteQuery("SELECT * FROM MSSFieldsDefs WHERE FDVersion = @p0 ORDER BY FDTableID, FDIdx", ref dtTable, drVersion["VSVersion"].ToString());
            dtFieldsDefs = dtTable;
        }

        /// <summary>
        /// Table with one column per field of dvFields (decimal for numeric fields, text otherwise),
        /// the key fields as primary key and a last column FILEPOS. sLanguage and bOption are kept
        /// as the callers pass them: no file says what they select.
        /// </summary>
        public static DataTable pCreateTableStructure(DataView dvFields, string sTableName, string sLanguage, bool bOption)
        {
            DataTable dtTable = new DataTable(sTableName);
            List<DataColumn> lstKeys = new List<DataColumn>();

            foreach (DataRowView drField in dvFields)
            {
                DataColumn dcColumn = dtTable.Columns.Add(drField["FDField"].ToString(), drField["FDType"].ToString() == "N" ? typeof(decimal) : typeof(string));
                if (Convert.ToInt32(drField["FDKey"]) == 1)
                {
                    lstKeys.Add(dcColumn);
                }
            }
            dtTable.Columns.Add("FILEPOS", typeof(long));
            dtTable.PrimaryKey = lstKeys.ToArray();

            return dtTable;
        }
    }
}
