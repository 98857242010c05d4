using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Text;
using Microsoft.Data.Sqlite;
using MSSDefinitions;
using MSSDUtils;

namespace MSSDatabase
{
    /// <summary>
    /// Settings, databases and state of one conversion run
    /// </summary>
    public static class cDatabase
    {
        //Settings from MSSConvertTRF.ini
        public static string SyncroPath = "";
        private static string sDefDatabase = "";
        private static string sBODatabase = "";
        private static string sTRFPassword = "";

        //Run state
        public static int iSyncTerminal = 0;
        public static string sUser = "";
        public static int iErrorCode = 0;
        public static DataRowView drCurrentVersion;
        public static DataSet TRFDataSet = new DataSet();
        public static DataView dvFieldsFromTable;

        //Databases
        public static cSQLiteDatabase Def_Database = new cSQLiteDatabase();
        public static cSQLiteDatabase Trf_Database = new cSQLiteDatabase();
        private static cSQLiteDatabase BO_Database = new cSQLiteDatabase();

        /// <summary>
        /// Reads MSSConvertTRF.ini beside the executable. False with the reason when the file or
        /// a key is missing.
        /// </summary>
        public static bool BO_IniRead(ref string sMsg)
        {
            string sIniFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "MSSConvertTRF.ini");
            if (!File.Exists(sIniFile))
            {
                sMsg = "Settings file not found: " + sIniFile;
                pWriteException(sMsg);
                return false;
            }

            Dictionary<string, string> dicSettings = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (string sLine in File.ReadAllLines(sIniFile))
            {
                int iPos = sLine.IndexOf('=');
                if (iPos > 0)
                {
                    dicSettings[sLine.Substring(0, iPos).Trim()] = sLine.Substring(iPos + 1).Trim();
                }
            }

            foreach (string sKey in new string[] { "SyncroPath", "DefDatabase", "BODatabase", "TRFPassword" })
            {
                if (!dicSettings.ContainsKey(sKey))
                {
                    sMsg = "Setting " + sKey + " missing in " + sIniFile;
                    pWriteException(sMsg);
                    return false;
                }
            }

            SyncroPath = dicSettings["SyncroPath"];
            sDefDatabase = dicSettings["DefDatabase"];
            sBODatabase = dicSettings["BODatabase"];
            sTRFPassword = dicSettings["TRFPassword"];
            return true;
        }

        /// <summary>
        /// Opens the definitions database
        /// </summary>
        public static bool Def_Connect(string sErrMsg)
        {
            try
            {
                Def_Database.OpenDatabase(sDefDatabase, "", false);
                return true;
            }
            catch (Exception myerr)
            {
                pWriteException(sErrMsg + ": " + myerr.Message);
                return false;
            }
        }

        /// <summary>
        /// Opens the back office database
        /// </summary>
        public static bool BO_Connect(ref string sMsg)
        {
            try
            {
                BO_Database.OpenDatabase(sBODatabase, "", false);
                return true;
            }
            catch (Exception myerr)
            {
                sMsg = "Error connecting to back office database: " + myerr.Message;
                pWriteException(sMsg);
                return false;
            }
        }

        /// <summary>
        /// Runs a query on the back office database. Null on error, with the reason in sMsg.
        /// </summary>
        public static DataTable BO_RunQryWithResult(string sSql, out string sMsg)
        {
            sMsg = "";
            try
            {
                DataTable dtTable = null;
                BO_Database.ExecuteQuery(sSql, ref dtTable);
                return dtTable;
            }
            catch (Exception myerr)
            {
                sMsg = myerr.Message;
                return null;
            }
        }

        /// <summary>
        /// Back office parameter of the current terminal, "" when none
        /// </summary>
        public static string pGetParValue(string sParName)
        {
            DataTable dtTable = null;
            BO_Database.ExecuteQuery("SELECT TERVAL FROM MSTER WHERE TERPAR = @p0 AND TERTER = @p1", ref dtTable, sParName, iSyncTerminal);
            return dtTable.Rows.Count > 0 ? dtTable.Rows[0]["TERVAL"].ToString() : "";
        }

        /// <summary>
        /// Appends a line to MSSConvertTRF.log beside the executable
        /// </summary>
        public static void pWriteException(string sMsg)
        {
            try
            {
                File.AppendAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "MSSConvertTRF.log"),
                    DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + " | TR" + iSyncTerminal.ToString("D4") + " | " + sUser + " | " + sMsg + Environment.NewLine);
            }
            catch
            {
                //The log is the last place to report to
            }
        }

        /// <summary>
        /// Opens a terminal database, read only unless bWrite; an encrypted one with the
        /// TRFPassword key. A plain file opened as encrypted for writing is encrypted with it.
        /// </summary>
        public static bool Trf_Connect(string sFileName, string sErrMsg, bool bEncrypted, bool bWrite)
        {
            try
            {
                try
                {
                    Trf_Database.OpenDatabase(sFileName, bEncrypted ? sTRFPassword : "", bWrite);
                }
                catch (SqliteException myerr) when (bEncrypted && bWrite && myerr.SqliteErrorCode == SQLitePCL.raw.SQLITE_NOTADB)
                {
                    //A plain copy of EmptyDB.sdf: PRAGMA takes no parameters, so SQLite quotes the key
                    Trf_Database.OpenDatabase(sFileName, "", true);
                    DataTable dtKey = null;
                    Trf_Database.ExecuteQuery("SELECT quote(@p0)", ref dtKey, sTRFPassword);
                    Trf_Database.ExecuteNonQuery("PRAGMA rekey = " + dtKey.Rows[0][0].ToString());
                }
                return true;
            }
            catch (Exception myerr)
            {
                Trf_Database.CloseDatabase();
                pWriteException(sErrMsg + ": " + myerr.Message);
                return false;
            }
        }

        /// <summary>
        /// Adds to TRFDataSet whichever of FKILL, FDELETE and FUPDATE is missing
        /// </summary>
        public static void Drv_CreateKillUpdDelStruct()
        {
            if (TRFDataSet.Tables.IndexOf("FKILL") == -1)
            {
                TRFDataSet.Tables.Add("FKILL").Columns.Add("Table", typeof(string));
            }
            if (TRFDataSet.Tables.IndexOf("FDELETE") == -1)
            {
                DataTable dtDelete = TRFDataSet.Tables.Add("FDELETE");
                dtDelete.Columns.Add("Table", typeof(string));
                dtDelete.Columns.Add("Keys", typeof(string));
                dtDelete.Columns.Add("FILEPOS", typeof(long));
            }
            if (TRFDataSet.Tables.IndexOf("FUPDATE") == -1)
            {
                DataTable dtUpdate = TRFDataSet.Tables.Add("FUPDATE");
                dtUpdate.Columns.Add("Table", typeof(string));
                dtUpdate.Columns.Add("Keys", typeof(string));
                dtUpdate.Columns.Add("Field", typeof(string));
                dtUpdate.Columns.Add("Value", typeof(string));
                dtUpdate.Columns.Add("FILEPOS", typeof(long));
            }
        }

        /// <summary>
        /// Adds or replaces rRow in MS[table]. sVersion is the version of dvFields.
        /// </summary>
        public static void Trf_Write(DataView dvFields, string sVersion, string sTableName, DataRow rRow, ref string sMsg)
        {
            string sColumns = "";
            string sValues = "";
            object[] oValues = new object[dvFields.Count];

            for (int ii = 0; ii < dvFields.Count; ii++)
            {
                sColumns = sColumns + (ii > 0 ? ", " : "") + pQuoteIdentifier(dvFields[ii]["FDField"].ToString());
                sValues = sValues + (ii > 0 ? ", " : "") + "@p" + ii.ToString();
                oValues[ii] = rRow[dvFields[ii]["FDField"].ToString()];
            }

            pCreateTrfTable(dvFields, sTableName);
            Trf_Database.ExecuteNonQuery("INSERT OR REPLACE INTO " + pQuoteIdentifier("MS" + sTableName) + " (" + sColumns + ") VALUES (" + sValues + ")", oValues);
        }

        /// <summary>
        /// Deletes from MS[Table] the row whose key fields equal the ;-separated Keys. False when
        /// the table has no key fields defined.
        /// </summary>
        public static bool Trf_WriteDeletes(DataRow rDelRow, ref string sMsg)
        {
            string sTableName = rDelRow["Table"].ToString();
            DataView dvFields = pFieldsDefs(sTableName);
            List<object> lstParams = new List<object>();
            string sCondition = pKeyCondition(dvFields, rDelRow["Keys"].ToString(), lstParams);

            if (sCondition == "")
            {
                sMsg = "Delete from " + sTableName + ": no key fields defined";
                pWriteException(sMsg);
                return false;
            }

            pCreateTrfTable(dvFields, sTableName);
            Trf_Database.ExecuteNonQuery("DELETE FROM " + pQuoteIdentifier("MS" + sTableName) + " WHERE " + sCondition, lstParams.ToArray());
            return true;
        }

        /// <summary>
        /// Sets Field to Value in the MS[Table] row with the ;-separated Keys. False when the table
        /// does not define Field or its keys. The last five parameters are kept as the callers
        /// pass them: no file says what they hold.
        /// </summary>
        public static bool Trf_WriteUpdates(DataRow rUpdRow, ref string sMsg, int iOption, object oOption, string sOption, ref StringBuilder sbInsertRows, ref int iTotalInserts)
        {
            string sTableName = rUpdRow["Table"].ToString();
            string sField = rUpdRow["Field"].ToString();
            DataView dvFields = pFieldsDefs(sTableName);
            List<object> lstParams = new List<object>();
            lstParams.Add(rUpdRow["Value"].ToString());
            string sCondition = pKeyCondition(dvFields, rUpdRow["Keys"].ToString(), lstParams);

            bool bDefined = false;
            foreach (DataRowView drField in dvFields)
            {
                bDefined = bDefined || drField["FDField"].ToString() == sField;
            }
            if (!bDefined || sCondition == "")
            {
                sMsg = "Update of " + sTableName + ": field " + sField + " or the key fields not defined";
                pWriteException(sMsg);
                return false;
            }

            pCreateTrfTable(dvFields, sTableName);
            Trf_Database.ExecuteNonQuery("UPDATE " + pQuoteIdentifier("MS" + sTableName) + " SET " + pQuoteIdentifier(sField) + " = @p0 WHERE " + sCondition, lstParams.ToArray());
            return true;
        }

        /// <summary>
        /// One TRF record: STX type SEP table, then SEP and the value of each field of dvFields
        /// that the row's table has, then ETX
        /// </summary>
        public static string pCreateTRFLine(DataView dvFields, string sType, string sTableName, DataRow rRow, int iOption, bool bOption)
        {
            StringBuilder sbLine = new StringBuilder(cStrings.sMSSSTX + sType + cStrings.sMSSSEP + sTableName);
            foreach (DataRowView drField in dvFields)
            {
                string sField = drField["FDField"].ToString();
                if (rRow.Table.Columns.Contains(sField))
                {
                    sbLine.Append(cStrings.sMSSSEP + Convert.ToString(rRow[sField], CultureInfo.InvariantCulture));
                }
            }
            return sbLine.Append(cStrings.sMSSETX).ToString();
        }

        /// <summary>
        /// Field definitions of a table of the current version, in FDIdx order
        /// </summary>
        private static DataView pFieldsDefs(string sTableName)
        {
            return new DataView(cDefinitions.dtFieldsDefs, "FDVersion = " + cStrings.sysQuotedStr(drCurrentVersion["VSVersion"].ToString()) + " AND FDTableID = " + cStrings.sysQuotedStr(sTableName), "FDIdx", DataViewRowState.CurrentRows);
        }

        /// <summary>
        /// Condition on the key fields of dvFields equal to the ;-separated sKeys, in FDIdx order.
        /// The values are added to lstParams. "" when no field is a key.
        /// </summary>
        private static string pKeyCondition(DataView dvFields, string sKeys, List<object> lstParams)
        {
            string sCondition = "";
            int iKey = 0;
            foreach (DataRowView drField in dvFields)
            {
                if (Convert.ToInt32(drField["FDKey"]) == 1)
                {
                    iKey = iKey + 1;
                    sCondition = sCondition + (iKey > 1 ? " AND " : "") + pQuoteIdentifier(drField["FDField"].ToString()) + " = @p" + lstParams.Count.ToString();
                    lstParams.Add(cStrings.sysExtractString(sKeys, iKey, ';'));
                }
            }
            return sCondition;
        }

        /// <summary>
        /// Creates MS[table] from its definitions when the terminal database lacks it
        /// </summary>
        private static void pCreateTrfTable(DataView dvFields, string sTableName)
        {
            string sColumns = "";
            string sKeys = "";
            foreach (DataRowView drField in dvFields)
            {
                string sField = pQuoteIdentifier(drField["FDField"].ToString());
                sColumns = sColumns + sField + (drField["FDType"].ToString() == "N" ? " NUMERIC, " : " TEXT, ");
                if (Convert.ToInt32(drField["FDKey"]) == 1)
                {
                    sKeys = sKeys + (sKeys == "" ? "" : ", ") + sField;
                }
            }
            Trf_Database.ExecuteNonQuery("CREATE TABLE IF NOT EXISTS " + pQuoteIdentifier("MS" + sTableName) + " (" + sColumns + "PRIMARY KEY (" + sKeys + "))");
        }

        /// <summary>
        /// Quotes an SQLite identifier
        /// </summary>
        private static string pQuoteIdentifier(string sName)
        {
            return "`" + sName.Replace("`", "``") + "`";
        }
    }
}
