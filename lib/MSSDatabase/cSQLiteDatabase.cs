using System.Data;
using Microsoft.Data.Sqlite;

namespace MSSDatabase
{
    /// <summary>
    /// One SQLite database file: definitions, back office or terminal database
    /// </summary>
    public class cSQLiteDatabase
    {
        private SqliteConnection cnConnection;
        private SqliteTransaction trTransaction;

        public bool bConnected
        {
            get { return cnConnection != null; }
        }

        /// <summary>
        /// Opens the file, read only unless bWrite. An empty sPassword opens a plain file.
        /// </summary>
        public void OpenDatabase(string sFileName, string sPassword, bool bWrite)
        {
            CloseDatabase();

            SqliteConnectionStringBuilder sbConnection = new SqliteConnectionStringBuilder();
            sbConnection.DataSource = sFileName;
            sbConnection.Mode = bWrite ? SqliteOpenMode.ReadWrite : SqliteOpenMode.ReadOnly;
            sbConnection.Password = sPassword;
            //No pooling: a closed file can be moved or deleted at once
            sbConnection.Pooling = false;

            SqliteConnection cnNew = new SqliteConnection(sbConnection.ToString());
            try
            {
                cnNew.Open();
            }
            catch
            {
                cnNew.Dispose();
                throw;
            }
            cnConnection = cnNew;
        }

        /// <summary>
        /// Closes the file. An open transaction is rolled back.
        /// </summary>
        public void CloseDatabase()
        {
            if (trTransaction != null)
            {
                trTransaction.Dispose();
                trTransaction = null;
            }
            if (cnConnection != null)
            {
                cnConnection.Dispose();
                cnConnection = null;
            }
        }

        public void BeginTransaction()
        {
            trTransaction = cnConnection.BeginTransaction();
        }

        public void CommitTransaction()
        {
            trTransaction.Commit();
            trTransaction = null;
        }

        public void RollbackTransaction()
        {
            trTransaction.Rollback();
            trTransaction = null;
        }

        /// <summary>
        /// Runs a statement; oParams are bound to @p0, @p1, ...
        /// </summary>
        public int ExecuteNonQuery(string sSql, params object[] oParams)
        {
            using (SqliteCommand cmCommand = pCreateCommand(sSql, oParams))
            {
                return cmCommand.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Fills dtTable with the query's rows, keeping its columns and types, or a new table
        /// when it is null; oParams are bound to @p0, @p1, ...
        /// </summary>
        public void ExecuteQuery(string sSql, ref DataTable dtTable, params object[] oParams)
        {
            if (dtTable == null)
            {
                dtTable = new DataTable();
            }
            using (SqliteCommand cmCommand = pCreateCommand(sSql, oParams))
            using (SqliteDataReader rdReader = cmCommand.ExecuteReader())
            {
                dtTable.Load(rdReader);
            }
        }

        private SqliteCommand pCreateCommand(string sSql, object[] oParams)
        {
            SqliteCommand cmCommand = cnConnection.CreateCommand();
            cmCommand.CommandText = sSql;
            cmCommand.Transaction = trTransaction;
            for (int ii = 0; ii < oParams.Length; ii++)
            {
                cmCommand.Parameters.AddWithValue("@p" + ii.ToString(), oParams[ii] ?? System.DBNull.Value);
            }
            return cmCommand;
        }
    }
}
