/*
 * Runs one conversion for one sync terminal and then ends the process through Environment.Exit,
 * with a numeric exit code. It reads the operation, terminal number, product version and an
 * optional user from the command line. It then loads the field definitions for that version and
 * connects to the back-office database. With TOPDA it merges pending TRF_A_B text files into
 * TRFDataSet, applies them to the terminal's SQLite database file in one transaction, and moves
 * that file out of ToPDA and back around the write. With any other operation it turns each TRF_B_A
 * database file found in ToPC into text lines appended to TRF_B_A.TXT, then moves that text file
 * back to ToPC. The methods share state through static members of cDatabase, mainly TRFDataSet,
 * dvFieldsFromTable, iErrorCode and the open database handles.
 */
using System;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows;
using MSSDatabase;
using MSSDefinitions;
using MSSDUtils;

namespace MSSConvertTRF
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {        
        /// <summary>
        /// Writer for TRF_B_A.TXT in the terminal folder. ConvertToPC opens it for each database
        /// file that has rows, pWriteTRF writes every line through it, and ConvertToPC flushes and
        /// closes it before the next file opens a new writer.
        /// </summary>
        private StreamWriter swTRFFile;
        /// <summary>
        /// Product version taken from the command line, with an ML prefix mapped to MS. Every
        /// field-definition filter in this class matches FDVersion against it, so it must be set
        /// before pConnectAndLoadConfigurations runs its version lookup.
        /// </summary>
        private string sMSSProductVersion = "";
        /// <summary>
        /// Operation argument, upper-cased on read, so TOPDA in any letter case selects
        /// ConvertToPDA and every other value selects ConvertToPC.
        /// </summary>
        private string sOperation;

        /// <summary>
        /// The whole run happens inside the constructor. pStartProcess finishes by calling
        /// pEndProcess, which calls Environment.Exit, so on normal completion the constructor never
        /// returns.
        /// </summary>
        public MainWindow()
        {
            this.InitializeComponent();

            //Window not visible
            this.WindowState = WindowState.Minimized;

            //Start process
            pStartProcess();
        }        

        /// <summary>
        /// Connect to the database and loads configurations
        /// </summary>
        /// <returns></returns>
        private bool pConnectAndLoadConfigurations()
        {
            // Runs the setup steps in a fixed order, because each step reads what the previous one
            // produced: ini settings, the definitions connection, the version list, the current
            // version row, that version's tables and field definitions, and finally the
            // back-office connection. A false from the ini read or from the version lookup returns
            // directly. The two connection failures throw instead and reach the catch, which logs
            // the message and sets code 1.
            string sMsg = "";

            try
            {
                //Read initialization file
                if (cDatabase.BO_IniRead(ref sMsg) == false)
                {
                    // Returns without logging or setting iErrorCode; pStartProcess sets code 1 for
                    // every false result.
                    return false;
                }

                //First, we need to connect and Load Versions and Fields Definitions
                if (!cDatabase.Def_Connect("Error loading definitions"))
                {
                    // Throwing instead of returning sends this failure through the catch below, so
                    // it is written to the exception log.
                    throw new Exception("Erro a ligar à base de dados de configurações de campos");
                }

                // Four fixed 150 ms pauses separate the loading steps, adding about 600 ms to
                // every run before any conversion starts.
                Thread.Sleep(150);

                //Load versions
                cDefinitions.pLoadMSSVersions(cDatabase.Def_Database);
                Thread.Sleep(150);
                // The version string from the command line must match a VSVersion row exactly.
                // When nothing matches, this returns false, and the caller ends the process with
                // code 1.
                DataView dvVersion = new DataView(cDefinitions.dtMSSVersions, "VSVersion = " + cStrings.sysQuotedStr(sMSSProductVersion), "", DataViewRowState.CurrentRows);
                if (dvVersion.Count == 0)
                {
                    // Same path as the ini failure: no log entry here, and the caller exits with
                    // code 1.
                    return false;
                }

                // Only the first matching row is used. The two loads below receive its underlying
                // DataRow, so tables and field definitions come from this version alone.
                cDatabase.drCurrentVersion = dvVersion[0];

                Thread.Sleep(150);
                cDefinitions.pLoadVersionTables(cDatabase.Def_Database, cDatabase.drCurrentVersion.Row);

                Thread.Sleep(150);
                //Loads all fields definitions for this current version
                cDefinitions.pLoadFieldsDefs(cDatabase.Def_Database, cDatabase.drCurrentVersion.Row);
                
                //Now, we need to connect do terminal database
                if (!cDatabase.BO_Connect(ref sMsg))
                {
                    // Also thrown so that it is logged by the catch; the definitions connection is
                    // already open at this point and is closed by pEndProcess.
                    throw new Exception("Erro a ligar à base de dados do backoffice");
                }
                
                return true;
            }

            catch (Exception myerr)
            {
                // Logs with a Loading prefix. It also sets code 1 here, although the caller sets
                // the same code again for any false result.
                cDatabase.pWriteException("Loading : " + myerr.Message);
                cDatabase.iErrorCode = 1;
                return false;
            }
        }

        /// <summary>
        /// Start process operation
        /// </summary>
        private void pStartProcess()
        {   
            //Get process parameters
            try
            {   
                // Arguments are read by position: index 0 is the program path, 1 the operation, 3
                // the terminal number, 4 the product version, and 6 is optional. A missing
                // required argument throws IndexOutOfRangeException and a non-numeric terminal
                // makes int.Parse throw; both reach the catch and end the process with code 1.
                sOperation = Environment.GetCommandLineArgs()[1].ToUpper();
                // The terminal number builds every folder path below and selects the MSTER rows
                // read for the DB_ENCRYPTED parameter.
                cDatabase.iSyncTerminal = int.Parse(Environment.GetCommandLineArgs()[3]);
                sMSSProductVersion = Environment.GetCommandLineArgs()[4];
                // A length above 6 means at least seven entries, so index 6 exists; with six or
                // fewer entries, sUser keeps whatever value it already had.
                if (Environment.GetCommandLineArgs().Length > 6)
                {
                    cDatabase.sUser = Environment.GetCommandLineArgs()[6];
                }

                //We only have a version for each browse mode
                if (cStrings.sysLeft(sMSSProductVersion, 2) == "ML")
                {
                    // Replace changes every ML in the string, not only the leading pair. For a
                    // value such as ML500 the result is MS500, and that is the version used in
                    // every lookup afterwards.
                    sMSSProductVersion = sMSSProductVersion.Replace("ML", "MS");
                }
            }
            catch (Exception myerr)
            {
                cDatabase.pWriteException("Error loading execution arguments: " + myerr.Message);
                // Exits directly with code 1, since no database has been opened yet at this point.
                Environment.Exit(1);
            }

            // pEndProcess exits the process, so the conversion below runs only when setup
            // succeeded.
            if (!pConnectAndLoadConfigurations()) 
            {
                 // Set here as well because the ini read and the version lookup return false
                 // without setting a code.
                 cDatabase.iErrorCode = 1;
                 pEndProcess();
            }


            //Convers to PDA or to PC
            if (sOperation == "TOPDA")
            {   
                ConvertToPDA();
            }
            else
            {
                ConvertToPC();
            }

            // The exit code is whatever the chosen conversion left in iErrorCode.
            pEndProcess();
        }

        /// <summary>
        /// Brings pending TRF_A_B changes to the terminal. The text file waiting in ToPDA is moved
        /// to the terminal folder under a stamped name, and every stamped file there is parsed into
        /// TRFDataSet. The terminal database is then moved out of ToPDA, written in one
        /// transaction, and moved back. The text files are deleted only after a commit with
        /// iErrorCode still 0, so a failed run leaves them to be merged again on the next run.
        /// </summary>
        private void ConvertToPDA()
        {            
            string sPDAPath, sPCPath, sMsg;
            string sTRFFileA_B;
            int iCounter;
            string sSDFFileName;
            string sSDFJournalFileName;

            bool bEncrypted = false;

            // The terminal's DB_ENCRYPTED row in MSTER selects the encrypted file names and the
            // encrypted connection. Only the exact value S counts; a null result or no row leaves
            // the flag false.
            DataTable dtDBEncrypt = cDatabase.BO_RunQryWithResult("SELECT TERVAL FROM MSTER WHERE TERPAR = 'DB_ENCRYPTED' AND TERTER = " + cDatabase.iSyncTerminal.ToString(), out sMsg);
            if (dtDBEncrypt != null && dtDBEncrypt.Rows.Count > 0 && dtDBEncrypt.Rows[0]["TERVAL"].ToString() == "S")
            {
                bEncrypted = true;
            }

            if (bEncrypted)
            {
                // The journal name follows the database name so the journal can be moved back to
                // ToPDA together with the database at the end.
                sSDFFileName = "ETRF_A_B.SDF";
                sSDFJournalFileName = "ETRF_A_B.SDF-JOURNAL";
            }
            else
            {
                sSDFFileName = "TRF_A_B.SDF";
                sSDFJournalFileName = "TRF_A_B.SDF-JOURNAL";
            }

            // For terminal 7 the two paths are SyncroPath\TR0007\ToPDA\ and SyncroPath\TR0007\. D4
            // pads to at least four digits, so terminal 12345 gives TR12345.
            sPDAPath = cDatabase.SyncroPath + "\\TR" + cDatabase.iSyncTerminal.ToString("D4") + "\\ToPDA\\";
            sPCPath = cDatabase.SyncroPath + "\\TR" + cDatabase.iSyncTerminal.ToString("D4") + "\\";

            // Only this unstamped name is looked for in ToPDA. The search further down matches
            // only stamped names in the terminal folder, so this file is parsed only after the
            // move below renames it.
            sTRFFileA_B = "TRF_A_B.TXT";

            //Create a backup of this file in the path
            iCounter = 0;
            // Up to three attempts. A successful move sets the counter to 3 and the increment then
            // makes it 4, which ends the loop. A missing file uses one attempt without waiting, so
            // three quick checks pass and nothing moves. A failed move waits 500 ms before the
            // next try, and after the third failure the loop gives up without logging.
            while (iCounter < 3)
            {
                try
                {
                    if (File.Exists(sPDAPath + sTRFFileA_B))
                    {
                        // The stamp from sysDateToStringStamp is part of the new name. If a file
                        // with that name already exists, File.Move throws and the retry branch
                        // runs. Earlier stamped copies stay in the terminal folder until a
                        // successful commit deletes them.
                        File.Move(sPDAPath + sTRFFileA_B, sPCPath + "TRF_A_B_" + cConversions.sysDateToStringStamp(DateTime.Now, false) + ".TXT");
                        iCounter = 3;
                    }
                    iCounter = iCounter + 1;
                }
                catch
                {
                    iCounter = iCounter + 1;
                    Thread.Sleep(500);
                }
            }
            
            //Loads all TRF_A_B Files in SyncroFolder.
            cDatabase.TRFDataSet.Tables.Clear();
            // The search covers only the top directory, so the ToPDA and ToPC subfolders are not
            // scanned. All files are parsed into the same dataset, so an A line whose key was
            // already loaded from an earlier file replaces that row.
            string[] szTRFABFiles = Directory.GetFiles(cDatabase.SyncroPath + "\\TR" + cDatabase.iSyncTerminal.ToString("D4"), "TRF_A_B_*.TXT", SearchOption.TopDirectoryOnly);
            for (int jj = 0; jj <= (szTRFABFiles.Length - 1); jj++)
            {
                // A parse failure ends the run with code 2 before the database is touched, and
                // every text file stays in place.
                if (!pLoadTRF(szTRFABFiles[jj], out sMsg))
                {
                    cDatabase.iErrorCode = 2;
                    pEndProcess();
                }
            }

            //if empty, exit process. Ends without errors
            if (cDatabase.TRFDataSet.Tables.Count == 0)
            {
                // When nothing was parsed, the database is never moved and the text files that
                // were found are not deleted.
                pEndProcess();
            }

            //Move database file from PDA folder to PC folder, so it can be updated with new information
            iCounter = 0;
            // Same three-try pattern as above. If a copy of the database already sits in the
            // terminal folder, File.Move throws on the existing target, all three tries fail, and
            // that existing copy is the one written below.
            while (iCounter < 3)
            {
                try
                {
                    if (File.Exists(sPDAPath + sSDFFileName))
                    {
                        File.Move(sPDAPath + sSDFFileName, sPCPath + sSDFFileName);
                        iCounter = 3;
                    }
                    iCounter = iCounter + 1;
                }
                catch
                {
                    iCounter = iCounter + 1;
                    Thread.Sleep(500);
                }
            }

            // When no database came from ToPDA and none was already in the terminal folder, the
            // run starts from EmptyDB.sdf in the executable's folder.
            if (!File.Exists(sPCPath + sSDFFileName))
            {
                try
                {
                    File.Copy(Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location) + "\\EmptyDB.sdf", sPCPath + sSDFFileName);
                }
                catch(Exception e)
                {
                    cDatabase.pWriteException("Error copy empty file to terminal folder: " + e.Message);
                    // Exits without setting iErrorCode first, so the exit code is whatever value
                    // it already holds.
                    pEndProcess();
                }
            }



            //Connect with database file just copy from PC folder
            if (bEncrypted)
            {
                // The two branches differ only in the third argument, which carries the encryption
                // flag read from MSTER.
                cDatabase.Trf_Connect(sPCPath + sSDFFileName, "Error connecting to TRF database", true, true);
            }
            else
            {
                cDatabase.Trf_Connect(sPCPath + sSDFFileName, "Error connecting to TRF database", false, true);
            }
            
            //A database that cannot be opened (another key) ends the run with code 2. The text files stay.
            if (!cDatabase.Trf_Database.bConnected)
            {
                cDatabase.iErrorCode = 2;
                pEndProcess();
            }

            cDatabase.Drv_CreateKillUpdDelStruct();
            // All writes share one transaction, in this order: kills, then deletes, then the rows
            // of each data table, then updates. Either every change is committed, or the rollback
            // keeps the database contents as they were before the run.
            cDatabase.Trf_Database.BeginTransaction();
            try
            {
                // FKILL, FDELETE and FUPDATE are read here without checking that they exist. The
                // DataSet indexer returns null for a missing table, and the resulting exception
                // takes the rollback path with code 2.
                foreach (DataRow rKillRow in cDatabase.TRFDataSet.Tables["FKILL"].Rows)
                {
                    // Each FKILL row carries a table name taken from a K line. INSERT OR REPLACE
                    // turns a conflicting insert into a replacement instead of an error.
                    cDatabase.Trf_Database.ExecuteNonQuery("INSERT OR REPLACE INTO FKILL VALUES(" + cStrings.sysQuotedStr(rKillRow[0].ToString()) + ")");
                }

                foreach (DataRow rDelRow in cDatabase.TRFDataSet.Tables["FDELETE"].Rows)
                {
                    // Each delete row is handed to Trf_WriteDeletes; sMsg is passed by reference
                    // and is not checked after the call.
                    cDatabase.Trf_WriteDeletes(rDelRow, ref sMsg);
                }

                // Every table except the three change tables and the five named tables goes
                // through the generic add path; the five named tables are never written in this
                // loop.
                foreach (DataTable rDataTable in cDatabase.TRFDataSet.Tables)
                {
                    //Treat all tables
                    if (rDataTable.TableName != "FKILL" && rDataTable.TableName != "FDELETE" && rDataTable.TableName != "FUPDATE"
                        && rDataTable.TableName != "ARTEX1" && rDataTable.TableName != "ARTEX0" && rDataTable.TableName != "CLIRES" && rDataTable.TableName != "RCCANU" && rDataTable.TableName != "DCCANU")
                    {
                        // The field list for the current version and table, sorted by FDIdx, is
                        // stored in the shared cDatabase.dvFieldsFromTable and passed to Trf_Write
                        // for every row of the table. The FADD row that follows records the table
                        // name with its row count; for example, a CLI table with 12 rows gives the
                        // values CLI and 12.
                        cDatabase.dvFieldsFromTable = new DataView(cDefinitions.dtFieldsDefs, "FDVersion = " + cStrings.sysQuotedStr(sMSSProductVersion) + " AND FDTableID = " + cStrings.sysQuotedStr(rDataTable.TableName), "FDIdx", DataViewRowState.CurrentRows);

                        //Add a fadd registry or replace to create empty registries in some tables like CLI or DCC                        
                        cDatabase.Trf_Database.ExecuteNonQuery("INSERT OR REPLACE INTO FADD VALUES(" + cStrings.sysQuotedStr(rDataTable.TableName) + ", " + rDataTable.Rows.Count.ToString() + ")");

                        //Foreach row on table, write the TRF line
                        foreach (DataRow rDataRow in rDataTable.Rows)
                        {
                            cDatabase.Trf_Write(cDatabase.dvFieldsFromTable, sMSSProductVersion, rDataTable.TableName, rDataRow, ref sMsg);
                        }
                    }
                }

                //Treat updates                        
                int iTotalInserts = 0;
                // sbInsertRows and iTotalInserts are passed by reference to every Trf_WriteUpdates
                // call, so they build up across all FUPDATE rows. The other arguments (0, null and
                // an empty string) are the same for each row.
                StringBuilder sbInsertRows = new StringBuilder();
                foreach (DataRow rUpdRow in cDatabase.TRFDataSet.Tables["FUPDATE"].Rows)
                {
                    cDatabase.Trf_WriteUpdates(rUpdRow, ref sMsg, 0, null, "", ref sbInsertRows, ref iTotalInserts);
                }
                // The commit is reached only when every write above finished without throwing; the
                // finally block deletes the text files only after this step.
                cDatabase.Trf_Database.CommitTransaction();
            }
            catch (Exception myerr)
            {
                cDatabase.pWriteException("Error copy empty file to terminal folder: " + myerr.Message);
                // On rollback, the database keeps its previous contents but is still moved back to
                // ToPDA below. The run ends with code 2 and the text files stay for the next run.
                cDatabase.Trf_Database.RollbackTransaction();
                cDatabase.iErrorCode = 2;
            }
            finally
            {
                // Closing in finally releases the database on both the commit and the rollback
                // path, before the file is moved back below.
                cDatabase.Trf_Database.CloseDatabase();

                //deletes all files, once their changes are committed
                if (cDatabase.iErrorCode == 0)
                {
                    foreach (string stFile in szTRFABFiles)
                    {
                        File.Delete(stFile);
                    }
                }
            }

            //Move database file (and its journal) from PC folder back to PDA folder
            try
            {
                // The journal is moved only when the database itself moved, which keeps the pair
                // together in ToPDA.
                if (File.Exists(sPCPath + sSDFFileName))
                {
                    File.Move(sPCPath + sSDFFileName, sPDAPath + sSDFFileName);
                    if (File.Exists(sPCPath + sSDFJournalFileName))
                    {
                        File.Move(sPCPath + sSDFJournalFileName, sPDAPath + sSDFJournalFileName);
                    }
                }
            }
            catch (Exception myerr)
            {
                cDatabase.pWriteException("Error copy database file to topda folder: " + myerr.Message);
                // Code 5 after a committed run means the text files are already deleted while the
                // updated database is still in the terminal folder. The next TOPDA run then finds
                // no copy in ToPDA and writes to that one.
                cDatabase.iErrorCode = 5;
            }
        }

        /// <summary>
        /// Loads TRF_A_B File and create a Dataset structure table.
        /// </summary>
        /// <param name="sFileName"></param>
        /// <param name="sMsg"></param>
        /// <returns></returns>
        private bool pLoadTRF(string sFileName, out string sMsg)
        {
            // Parses one text file line by line into TRFDataSet. A lines fill a table built from
            // the version's field definitions, K lines add a table name to FKILL, and U and D
            // lines add their fields to FUPDATE and FDELETE. Lines with any other type letter are
            // skipped. When anything throws, the method logs it and returns false, which the
            // caller turns into exit code 2; sMsg is left empty on both paths.
            string sTRFContent;
            object[] oPrimaryKey;
            DataRow rOldDataRow;
            int iPriIdx;
            int iLin = 0;
            int iCol = 0;
            string sLine;
            string sType;
            string sTableName;

            DataRow newRow = null;
            sMsg = "";
            try
            {
                // The Portuguese culture supplies the ANSI code page for reading. With the third
                // StreamReader argument set to true, a byte order mark in the file takes
                // precedence over that code page.
                CultureInfo cif = CultureInfo.GetCultureInfo("pt");

                StreamReader FicheiroTRF = new StreamReader(sFileName, Encoding.GetEncoding(cif.TextInfo.ANSICodePage), true);
                // The whole file is read and closed before parsing starts, so an exception during
                // parsing does not leave the file open.
                sTRFContent = FicheiroTRF.ReadToEnd();
                FicheiroTRF.Close();

                // An empty file returns true and adds no tables.
                if (sTRFContent != "")
                {
                    // fGetLine moves iCol and iLin through sTRFContent; the loop stops at the
                    // first empty string it returns.
                    sLine = cUtils.fGetLine(sTRFContent, ref iCol, ref iLin);
                    while (sLine != "")
                    {
                        // The type letter is the character after the STX marker, and the table
                        // name is the three characters starting two places after it. With STX at
                        // index 0, the type is at index 1 and the name at indexes 3 to 5. Without
                        // STX, IndexOf returns -1, so the two reads start at indexes 0 and 2.
                        sType = sLine.Substring(sLine.IndexOf(cStrings.sMSSSTX) + 1, 1);
                        sTableName = sLine.Substring(sLine.IndexOf(cStrings.sMSSSTX) + 3, 3);

                        if (sType == "A")       //Add or Update for Delphi
                        {
                            //Create structure in any new table
                            if (cDatabase.TRFDataSet.Tables.IndexOf(sTableName) == -1)
                            {
                                // A table is built once, on its first A line, and is then reused
                                // for every later line and every later file in the run.
                                cDatabase.dvFieldsFromTable = new DataView(cDefinitions.dtFieldsDefs, "FDVersion = " + cStrings.sysQuotedStr(sMSSProductVersion) + " AND FDTableID = " + cStrings.sysQuotedStr(sTableName), "FDIdx", DataViewRowState.CurrentRows);
                                DataTable rDenormTable = cDefinitions.pCreateTableStructure(cDatabase.dvFieldsFromTable, sTableName, "14", false);     //Always portuguese, for TRF definitions

                                cDatabase.TRFDataSet.Tables.Add(rDenormTable);
                            }

                            newRow = cDatabase.TRFDataSet.Tables[sTableName].NewRow();

                            // Field data starts at the fixed index 7 and ends before ETX. A line
                            // without ETX gives a negative length, Substring throws, and the whole
                            // file fails to load.
                            sLine = sLine.Substring(7, sLine.IndexOf(cStrings.sMSSETX) - 7);
                            iPriIdx = 0;

                            // The loop stops at Count - 1, so the last column is never filled from
                            // the line. Field numbers are ZZ + 1, so column 0 takes field 1 and
                            // column 1 takes field 2.
                            for (int ZZ = 0; ZZ < cDatabase.TRFDataSet.Tables[sTableName].Columns.Count - 1; ZZ++)
                            {
                                // Decimal columns go through sysStringToDecimal; every other
                                // column receives the extracted string unchanged.
                                if (newRow.Table.Columns[ZZ].DataType.ToString() == "System.Decimal")
                                {
                                    newRow[ZZ] = cConversions.sysStringToDecimal(cStrings.sysExtractString(sLine, ZZ + 1, cStrings.sMSSSEP));
                                }

                                else
                                {
                                    newRow[ZZ] = cStrings.sysExtractString(sLine, ZZ + 1, cStrings.sMSSSEP);
                                }
                                // This first pass also counts how many of the filled columns
                                // belong to the primary key, so the key array can be sized.
                                if ((cDatabase.TRFDataSet.Tables[sTableName].PrimaryKey.Contains(cDatabase.TRFDataSet.Tables[sTableName].Columns[ZZ])))
                                {
                                    iPriIdx = iPriIdx + 1;
                                } 
                            }

                            oPrimaryKey = new object[iPriIdx];

                            iPriIdx = 0;
                            // The second pass copies the key values into oPrimaryKey in column
                            // order. For a table keyed on columns 0 and 2, a line whose fields 1
                            // and 3 hold X and 5 gives a key array of X and 5.
                            for (int ZZ = 0; ZZ < cDatabase.TRFDataSet.Tables[sTableName].Columns.Count - 1; ZZ++)
                            {
                                if ((cDatabase.TRFDataSet.Tables[sTableName].PrimaryKey.Contains(cDatabase.TRFDataSet.Tables[sTableName].Columns[ZZ])))
                                {
                                    oPrimaryKey[iPriIdx] = newRow[ZZ];
                                    iPriIdx = iPriIdx + 1;
                                }
                            }

                            // Rows.Find requires a primary key on the table. A table built without
                            // one makes Find throw, and the whole file then fails to load.
                            rOldDataRow = cDatabase.TRFDataSet.Tables[sTableName].Rows.Find(oPrimaryKey);
                            if ((rOldDataRow) != null)
                            {
                                // Deleting the earlier row before adding the new one makes the
                                // last A line for a key win, both within one file and across all
                                // files loaded into the same dataset.
                                rOldDataRow.Delete();
                            }

                            cDatabase.TRFDataSet.Tables[sTableName].Rows.Add(newRow);
                        }

                        else if (sType == "K")       //Kill a row in the table parameter
                        {
                            //Create structure if not exists
                            if (cDatabase.TRFDataSet.Tables.IndexOf("FKILL") == -1)
                            {
                                cDatabase.Drv_CreateKillUpdDelStruct();
                            }

                            //Treat Kills first: Adds to FKILL table structure a new line with Kill definition
                            DataRow newKillRow = cDatabase.TRFDataSet.Tables["FKILL"].NewRow();
                            // Only the Table column is set, and no fields are read from K lines.
                            // ConvertToPDA later inserts this row's first column into FKILL.
                            newKillRow["Table"] = sTableName;
                            cDatabase.TRFDataSet.Tables["FKILL"].Rows.Add(newKillRow);
                        }
                        else if (sType == "U")       //Update of an existing row in the table
                        {
                            //Create structure if not exists
                            if (cDatabase.TRFDataSet.Tables.IndexOf("FUPDATE") == -1)
                            {
                                cDatabase.Drv_CreateKillUpdDelStruct();
                            }

                            newRow = cDatabase.TRFDataSet.Tables["FUPDATE"].NewRow();
                            // U lines keep everything from index 3, four characters earlier than A
                            // lines, so the characters that A lines skip at indexes 3 to 6 become
                            // part of the first field. As with A lines, the last column is left
                            // unfilled.
                            sLine = sLine.Substring(3, sLine.IndexOf(cStrings.sMSSETX) - 3);

                            for (int ZZ = 0; ZZ < cDatabase.TRFDataSet.Tables["FUPDATE"].Columns.Count - 1; ZZ++)
                            {
                                newRow[ZZ] = cStrings.sysExtractString(sLine, ZZ + 1, cStrings.sMSSSEP);
                            }
                            // There is no key lookup here, so repeated U lines for the same row
                            // are all kept and are handed to Trf_WriteUpdates in the order they
                            // were read.
                            cDatabase.TRFDataSet.Tables["FUPDATE"].Rows.Add(newRow);
                        }
                        else if (sType == "D")       //Delete of an existing row in the table
                        {
                            //Create structure if not exists
                            if (cDatabase.TRFDataSet.Tables.IndexOf("FDELETE") == -1)
                            {
                                cDatabase.Drv_CreateKillUpdDelStruct();
                            }

                            newRow = cDatabase.TRFDataSet.Tables["FDELETE"].NewRow();
                            // D lines are cut the same way as U lines, from index 3 up to ETX.
                            sLine = sLine.Substring(3, sLine.IndexOf(cStrings.sMSSETX) - 3);
                            for (int ZZ = 0; ZZ < cDatabase.TRFDataSet.Tables["FDELETE"].Columns.Count - 1; ZZ++)
                            {
                                newRow[ZZ] = cStrings.sysExtractString(sLine, ZZ + 1, cStrings.sMSSSEP);
                            }
                            // As with updates, duplicate D lines are all kept and applied in the
                            // order they were read.
                            cDatabase.TRFDataSet.Tables["FDELETE"].Rows.Add(newRow);
                        }

                        sLine = cUtils.fGetLine(sTRFContent, ref iCol, ref iLin);
                    }
                }

                return true;
            }
            catch (Exception myerr)
            {
                cDatabase.pWriteException("Load TRF : " + myerr.Message);
                return false;
            }
        }

        /// <summary>
        /// Loads TRF_B_A File and create a Dataset structure table.
        /// </summary>
        /// <param name="sTRF_B_A_File"></param>
        /// <param name="sMsg"></param>
        /// <returns></returns>
        private bool pLoadSDF(string sTRF_B_A_File, out string sMsg)
        {
            // Opens one TRF_B_A database file and reads every table listed in sqlite_master. For
            // each table that has rows, it adds a typed DataTable to TRFDataSet under the name
            // computed by sysMiddle. Any exception is logged, the database is closed, and false is
            // returned with the message in sMsg; ConvertToPC turns that into exit code 99.
            sMsg = "";
            
            try
            {   
                //Connect to file to import contents
                bool bEncrypted = false;
                // Here the encryption flag comes from the file path, not from MSTER: any path
                // containing ETRF_B_A is opened encrypted.
                if (cStrings.sysStringCount(sTRF_B_A_File, "ETRF_B_A") > 0)
                {
                    bEncrypted = true;
                }

                cDatabase.Trf_Connect(sTRF_B_A_File, "Error connecting to TRF database", bEncrypted, false);

                //Open all rows from a server file and convert in a dataset
                DataTable tabTables = null;
                // ExecuteQuery fills the DataTable passed by reference, one row per table name.
                cDatabase.Trf_Database.ExecuteQuery("Select tbl_name From sqlite_master Where type = 'table'", ref tabTables);
                
                DataTable dtResTable;
                string szTableName;
                foreach (DataRow dtRow in tabTables.Rows)
                {
                    dtResTable = null;
                    // The load query below rebuilds the table name as MS plus this value. It
                    // therefore reaches the listed table only when the stored name is MS followed
                    // by what sysMiddle returns here.
                    szTableName = cStrings.sysMiddle(dtRow["tbl_name"].ToString(), 2);

                    //Create table structure based on current fields data
                    cDatabase.dvFieldsFromTable = new DataView(cDefinitions.dtFieldsDefs, "FDVersion = " + cStrings.sysQuotedStr(sMSSProductVersion) + " AND FDTableID = " + cStrings.sysQuotedStr(szTableName), "FDIdx", DataViewRowState.CurrentRows);
                    // The structure uses the back-office language parameter CFGIdioma, unlike
                    // pLoadTRF, which always passes 14. The query that follows fills this
                    // structure and skips rows whose column named after the table plus ST3 equals
                    // I. Through ifnull, a NULL in that column counts as an empty string, so those
                    // rows are kept. Each loaded row also carries its SQLite rowid as FILEPOS.
                    dtResTable = cDefinitions.pCreateTableStructure(cDatabase.dvFieldsFromTable, szTableName, cDatabase.pGetParValue("CFGIdioma"), false);

                    //Load data
                    cDatabase.Trf_Database.ExecuteQuery("Select *, rowid as FILEPOS From " + pQuoteIdentifier("MS" + szTableName) + " WHERE ifnull(" + pQuoteIdentifier(szTableName + "ST3") + ", '') <> 'I'", ref dtResTable);

                    dtResTable.TableName = szTableName;
                    // Tables without qualifying rows are left out, so a file with nothing to send
                    // leaves TRFDataSet empty and ConvertToPC deletes that file.
                    if (dtResTable != null && dtResTable.Rows.Count > 0)
                    {
                        cDatabase.TRFDataSet.Tables.Add(dtResTable);
                    }
                }
                cDatabase.Trf_Database.CloseDatabase();

                return true;
            }
            catch (Exception myerr)
            {
                cDatabase.pWriteException("Load TRF : " + myerr.Message);
                // Closing again here releases the file after a failure part-way through the table
                // loop.
                cDatabase.Trf_Database.CloseDatabase();

                sMsg = "Load TRF : " + myerr.Message;
                return false;
            }
        }

        /// <summary>
        /// Quotes an SQLite identifier
        /// </summary>
        private static string pQuoteIdentifier(string sName)
        {
            // Wraps the name in backticks and doubles any backtick inside it, so a`b becomes
            // `a``b`. SQLite accepts backtick-quoted identifiers.
            return "`" + sName.Replace("`", "``") + "`";
        }

        /// <summary>
        /// Converts all TRF files to PC format so it can be processed.
        /// </summary>
        private void ConvertToPC()
        {   
            // Collects what the terminal sent. The TRF_B_A.TXT waiting in ToPC and every TRF_B_A
            // database file there are moved to the terminal folder. Each database's rows are then
            // appended as text lines to TRF_B_A.TXT and the database file is deleted, and the
            // combined text file is moved back to ToPC. A load or write failure exits with code
            // 99, leaving the remaining database files in the terminal folder for the next run.
            string sPDAPath, sPCPath, sMsg;
            string sTRFFileB_A;
            int iCounter;

            // In this method sPDAPath points at ToPC; for terminal 7 it is
            // SyncroPath\TR0007\ToPC\.
            sPDAPath = cDatabase.SyncroPath + "\\TR" + cDatabase.iSyncTerminal.ToString("D4") + "\\ToPC\\";
            sPCPath = cDatabase.SyncroPath + "\\TR" + cDatabase.iSyncTerminal.ToString("D4") + "\\";

            sTRFFileB_A = "TRF_B_A.TXT";

            //Copy TRF_B_A.TXT from PDA folder to PC folder. If it exists, merge with other (not processed one)
            iCounter = 0;
            // Same three-try move as in ConvertToPDA. File.Move fails when the terminal folder
            // already holds a TRF_B_A.TXT, so the ToPC copy then stays where it is and new lines
            // are appended to the file already in the terminal folder.
            while (iCounter < 3)
            {
                try
                {
                    if (File.Exists(sPDAPath + sTRFFileB_A))
                    {
                        File.Move(sPDAPath + sTRFFileB_A, sPCPath + sTRFFileB_A);
                        iCounter = 3;
                    }
                    iCounter = iCounter + 1;
                }
                catch 
                {
                    iCounter = iCounter + 1;
                    Thread.Sleep(500);
                }
            }

            //Convert all SDF files to TRF files
            string sErrMsg = "";
            bool bEncrypted = false;
            // Same DB_ENCRYPTED lookup as in ConvertToPDA; here it only decides which file-name
            // pattern is searched.
            DataTable dtDBEncrypt = cDatabase.BO_RunQryWithResult("SELECT TERVAL FROM MSTER WHERE TERPAR = 'DB_ENCRYPTED' AND TERTER = " + cDatabase.iSyncTerminal.ToString(), out sErrMsg);
            if (dtDBEncrypt != null && dtDBEncrypt.Rows.Count > 0 && dtDBEncrypt.Rows[0]["TERVAL"].ToString() == "S")
            {
                bEncrypted = true;
            }

            string[] szTRFBAFiles;
            if (bEncrypted)
            {
                // The patterns do not overlap: TRF_B_A_*.SDF does not match names that start with
                // ETRF.
                szTRFBAFiles = Directory.GetFiles(sPDAPath, "ETRF_B_A_*.SDF", SearchOption.TopDirectoryOnly);
            }
            else
            {
                szTRFBAFiles = Directory.GetFiles(sPDAPath, "TRF_B_A_*.SDF", SearchOption.TopDirectoryOnly);
            }

            // Each file gets its own three-try move to the terminal folder under the same name. A
            // file that cannot be moved stays in ToPC and is not converted in this run.
            for (int jj = 0; jj <= (szTRFBAFiles.Length - 1); jj++)
            {
                //First, copy all SDF files from PDA to PC folder
                iCounter = 0;
                while (iCounter < 3)
                {
                    try
                    {
                        if (File.Exists(szTRFBAFiles[jj]))
                        {
                            File.Move(szTRFBAFiles[jj], sPCPath + Path.GetFileName(szTRFBAFiles[jj]));
                            iCounter = 3;
                        }
                        iCounter = iCounter + 1;
                    }
                    catch
                    {
                        iCounter = iCounter + 1;
                        Thread.Sleep(500);
                    }
                }
            }

            // Same Portuguese ANSI code page as pLoadTRF, used here for the text that is written.
            CultureInfo cif = CultureInfo.GetCultureInfo("pt");

            //Reload all PC files (just copied from PDA) to convert into TRF.
            if (bEncrypted)
            {
                // Searching the terminal folder, instead of reusing the list above, also picks up
                // database files that an earlier run left there without converting them.
                szTRFBAFiles = Directory.GetFiles(sPCPath, "ETRF_B_A_*.SDF", SearchOption.TopDirectoryOnly);
            }
            else
            {
                szTRFBAFiles = Directory.GetFiles(sPCPath, "TRF_B_A_*.SDF", SearchOption.TopDirectoryOnly);
            }

            for (int jj = 0; jj <= (szTRFBAFiles.Length - 1); jj++)
            {
                //Creating a blank dataset every loop avoids data being written twice
                cDatabase.TRFDataSet.Tables.Clear();

                // The rebuilt path is the same as szTRFBAFiles[jj], since that list was taken from
                // sPCPath.
                if (!pLoadSDF(sPCPath + Path.GetFileName(szTRFBAFiles[jj]), out sMsg))
                {
                    // Code 99 exits at once; this file and every later one stay in the terminal
                    // folder.
                    cDatabase.iErrorCode = 99;
                    pEndProcess();
                }

                //Empty DB. Delete.
                if (cDatabase.TRFDataSet.Tables.Count == 0)
                {
                    // A file with no rows to send produces no text and is removed.
                    File.Delete(sPCPath + Path.GetFileName(szTRFBAFiles[jj]));
                }

                else
                {
                    //Write to file
                    bool blFileExists = false;
                    if (File.Exists(sPCPath + sTRFFileB_A))
                    {
                        blFileExists = true;
                    }

                    // Appends when the text file exists and creates it otherwise. Lines from every
                    // database in this run, and from any text file already in the terminal folder,
                    // therefore end up in one file.
                    swTRFFile = new StreamWriter(sPCPath + sTRFFileB_A, blFileExists, Encoding.GetEncoding(cif.TextInfo.ANSICodePage));

                    //Write TRF File using all dataset tables.
                    if (!pWriteTRF())
                    {
                        // The database file is not deleted on this path, so the next run converts
                        // it again.
                        cDatabase.iErrorCode = 99;
                        pEndProcess();
                    }

                    //Closing file and clearing dataload
                    swTRFFile.Flush();
                    swTRFFile.Close();

                    // The database is deleted only after its lines have been flushed and the
                    // writer closed.
                    File.Delete(sPCPath + Path.GetFileName(szTRFBAFiles[jj]));
                }
            }

            //Move TRF_B_A.TXT from PC folder to PDA folder. If it exists, merge with other (not processed one)
            iCounter = 0;
            // Same three-try move back to ToPC. It fails while ToPC still holds a TRF_B_A.TXT, and
            // the combined file then stays in the terminal folder.
            while (iCounter < 3)
            {
                try
                {
                    if (File.Exists(sPCPath + sTRFFileB_A))
                    {
                        File.Move(sPCPath + sTRFFileB_A, sPDAPath + sTRFFileB_A);
                        iCounter = 3;
                    }
                    iCounter = iCounter + 1;
                }
                catch 
                {
                    iCounter = iCounter + 1;
                    Thread.Sleep(500);
                }
            }
        }

        /// <summary>
        /// Writes the 500 TRF Format using datasets (only fields that are on tables, ignores inexistent fields on dataset)
        /// </summary>
        /// <returns></returns>
        private bool pWriteTRF()
        {
            // Writes each loaded row of a listed table as an A line through pCreateTRFLine,
            // following a fixed order of tables. Each header row is followed at once by its detail
            // rows, which DataTable.Select finds by the header's key fields. Tables not in this
            // list, and detail rows whose header row is absent, are not written. If anything
            // throws, the method logs it and returns false; lines already written stay in the
            // stream.
            bool bRetorno = false;

            try
            {
                string sFilter;

                //CLIENTES ------------------------------------------------------------------------
                if (cDatabase.TRFDataSet.Tables.IndexOf("CLI") >= 0)
                {
                    // Each table gets a field view for the current version sorted by FDIdx, which
                    // pCreateTRFLine uses to lay out the fields. Every call passes the same A
                    // type, 0 and false.
                    DataView dvFieldsFromTable = new DataView(cDefinitions.dtFieldsDefs, "FDVersion = " + cStrings.sysQuotedStr(sMSSProductVersion) + " AND FDTableID = 'CLI'", "FDIdx", DataViewRowState.CurrentRows);
                    foreach (DataRow rDataRow in cDatabase.TRFDataSet.Tables["CLI"].Rows)
                    {
                        swTRFFile.WriteLine(cDatabase.pCreateTRFLine(dvFieldsFromTable, "A", "CLI", rDataRow, 0, false));

                    }
                }

                //CONTADORES ----------------------------------------------------------------------
                if (cDatabase.TRFDataSet.Tables.IndexOf("CNT") >= 0)
                {
                    DataView dvFieldsFromTable = new DataView(cDefinitions.dtFieldsDefs, "FDVersion = " + cStrings.sysQuotedStr(sMSSProductVersion) + " AND FDTableID = 'CNT'", "FDIdx", DataViewRowState.CurrentRows);
                    foreach (DataRow rDataRow in cDatabase.TRFDataSet.Tables["CNT"].Rows)
                    {
                        swTRFFile.WriteLine(cDatabase.pCreateTRFLine(dvFieldsFromTable, "A", "CNT", rDataRow, 0, false));
                    }
                }

                //LOCAIS ESTAÇÃO ----------------------------------------------------------------------
                if (cDatabase.TRFDataSet.Tables.IndexOf("LCE") >= 0)
                {
                    DataView dvFieldsFromTable = new DataView(cDefinitions.dtFieldsDefs, "FDVersion = " + cStrings.sysQuotedStr(sMSSProductVersion) + " AND FDTableID = 'LCE'", "FDIdx", DataViewRowState.CurrentRows);
                    foreach (DataRow rDataRow in cDatabase.TRFDataSet.Tables["LCE"].Rows)
                    {
                        swTRFFile.WriteLine(cDatabase.pCreateTRFLine(dvFieldsFromTable, "A", "LCE", rDataRow, 0, false));
                    }
                }

                //DIAS ENCOMENDA ----------------------------------------------------------------------
                if (cDatabase.TRFDataSet.Tables.IndexOf("DIA") >= 0)
                {
                    DataView dvFieldsFromTable = new DataView(cDefinitions.dtFieldsDefs, "FDVersion = " + cStrings.sysQuotedStr(sMSSProductVersion) + " AND FDTableID = 'DIA'", "FDIdx", DataViewRowState.CurrentRows);
                    foreach (DataRow rDataRow in cDatabase.TRFDataSet.Tables["DIA"].Rows)
                    {
                        swTRFFile.WriteLine(cDatabase.pCreateTRFLine(dvFieldsFromTable, "A", "DIA", rDataRow, 0, false));
                    }
                }

                //FECHO CAIXAS ------------------------------------------------------------------
                if (cDatabase.TRFDataSet.Tables.IndexOf("DEC") >= 0)
                {
                    DataView dvFieldsFromTableC = new DataView(cDefinitions.dtFieldsDefs, "FDVersion = " + cStrings.sysQuotedStr(sMSSProductVersion) + " AND FDTableID = 'DEC'", "FDIdx", DataViewRowState.CurrentRows);
                    DataView dvFieldsFromTableD = new DataView(cDefinitions.dtFieldsDefs, "FDVersion = " + cStrings.sysQuotedStr(sMSSProductVersion) + " AND FDTableID = 'DED'", "FDIdx", DataViewRowState.CurrentRows);
                    DataView dvFieldsFromTableT = new DataView(cDefinitions.dtFieldsDefs, "FDVersion = " + cStrings.sysQuotedStr(sMSSProductVersion) + " AND FDTableID = 'DET'", "FDIdx", DataViewRowState.CurrentRows);
                    foreach (DataRow rDataRow in cDatabase.TRFDataSet.Tables["DEC"].Rows)
                    {
                        swTRFFile.WriteLine(cDatabase.pCreateTRFLine(dvFieldsFromTableC, "A", "DEC", rDataRow, 0, false));
                        // Detail rows match the header on EXR, TPD, SER and NDC. The three string
                        // keys go through sysQuotedStr, while NDC is inserted unquoted from
                        // ToString, so a header with DECNDC 15 gives a filter ending in DEDNDC =
                        // 15. A null NDC leaves an empty value, and Select throws on that filter.
                        sFilter = "DEDEXR = " + cStrings.sysQuotedStr(rDataRow["DECEXR"].ToString()) + " AND DEDTPD = " + cStrings.sysQuotedStr(rDataRow["DECTPD"].ToString()) + " AND DEDSER = " + cStrings.sysQuotedStr(rDataRow["DECSER"].ToString()) + " AND DEDNDC = " + rDataRow["DECNDC"].ToString();
                        // This block expects a DED table whenever DEC is present. The indexer
                        // returns null for a missing table, and the resulting exception makes the
                        // method return false.
                        foreach (DataRow rDetailDataRow in cDatabase.TRFDataSet.Tables["DED"].Select(sFilter))
                        {
                            swTRFFile.WriteLine(cDatabase.pCreateTRFLine(dvFieldsFromTableD, "A", "DED", rDetailDataRow, 0, false));

                            if (cDatabase.TRFDataSet.Tables.IndexOf("DET") >= 0)
                            {
                                // Reassigning sFilter inside the loop does not affect the outer
                                // loop, because Select ran once before that loop started. DET rows
                                // add the detail line number DEDLIN to the header keys.
                                sFilter = "DETEXR = " + cStrings.sysQuotedStr(rDataRow["DECEXR"].ToString()) + " AND DETTPD = " + cStrings.sysQuotedStr(rDataRow["DECTPD"].ToString()) + " AND DETSER = " + cStrings.sysQuotedStr(rDataRow["DECSER"].ToString()) + " AND DETNDC = " + rDataRow["DECNDC"].ToString() + " AND DETLIN = " + rDetailDataRow["DEDLIN"].ToString();
                                foreach (DataRow rRowTransf in cDatabase.TRFDataSet.Tables["DET"].Select(sFilter))
                                {
                                    swTRFFile.WriteLine(cDatabase.pCreateTRFLine(dvFieldsFromTableT, "A", "DET", rRowTransf, 0, false));
                                }
                            } 
                        }
                    }
                }

                //COBRANÇAS ------------------------------------------------------------------
                if (cDatabase.TRFDataSet.Tables.IndexOf("CBC") >= 0)
                {
                    DataView dvFieldsFromTableC = new DataView(cDefinitions.dtFieldsDefs, "FDVersion = " + cStrings.sysQuotedStr(sMSSProductVersion) + " AND FDTableID = 'CBC'", "FDIdx", DataViewRowState.CurrentRows);
                    DataView dvFieldsFromTableD = new DataView(cDefinitions.dtFieldsDefs, "FDVersion = " + cStrings.sysQuotedStr(sMSSProductVersion) + " AND FDTableID = 'CBD'", "FDIdx", DataViewRowState.CurrentRows);
                    DataView dvFieldsFromTableI = new DataView(cDefinitions.dtFieldsDefs, "FDVersion = " + cStrings.sysQuotedStr(sMSSProductVersion) + " AND FDTableID = 'CBI'", "FDIdx", DataViewRowState.CurrentRows);
                    DataView dvFieldsFromTableP = new DataView(cDefinitions.dtFieldsDefs, "FDVersion = " + cStrings.sysQuotedStr(sMSSProductVersion) + " AND FDTableID = 'CBP'", "FDIdx", DataViewRowState.CurrentRows);
                    foreach (DataRow rDataRow in cDatabase.TRFDataSet.Tables["CBC"].Rows)
                    {
                        swTRFFile.WriteLine(cDatabase.pCreateTRFLine(dvFieldsFromTableC, "A", "CBC", rDataRow, 0, false));

                        // CBD and CBP are read without an IndexOf check, so both tables are
                        // expected whenever CBC is present. CBD rows match on the four header
                        // keys.
                        sFilter = "CBDEXR = " + cStrings.sysQuotedStr(rDataRow["CBCEXR"].ToString()) + " AND CBDTPD = " + cStrings.sysQuotedStr(rDataRow["CBCTPD"].ToString()) + " AND CBDSER = " + cStrings.sysQuotedStr(rDataRow["CBCSER"].ToString()) + " AND CBDNDC = " + rDataRow["CBCNDC"].ToString();
                        foreach (DataRow rDetailDataRow in cDatabase.TRFDataSet.Tables["CBD"].Select(sFilter))
                        {
                            swTRFFile.WriteLine(cDatabase.pCreateTRFLine(dvFieldsFromTableD, "A", "CBD", rDetailDataRow, 0, false));

                            if (cDatabase.TRFDataSet.Tables.IndexOf("CBI") >= 0)
                            {
                                // CBI rows match the four header keys plus the CBD line number,
                                // and are written directly under that CBD line.
                                sFilter = "CBIEXR = " + cStrings.sysQuotedStr(rDataRow["CBCEXR"].ToString()) + " AND CBITPD = " + cStrings.sysQuotedStr(rDataRow["CBCTPD"].ToString()) + " AND CBISER = " + cStrings.sysQuotedStr(rDataRow["CBCSER"].ToString()) + " AND CBINDC = " + rDataRow["CBCNDC"].ToString() + " AND CBILIN = " + rDetailDataRow["CBDLIN"].ToString();
                                foreach (DataRow rRowIvativ in cDatabase.TRFDataSet.Tables["CBI"].Select(sFilter))
                                {
                                    swTRFFile.WriteLine(cDatabase.pCreateTRFLine(dvFieldsFromTableI, "A", "CBI", rRowIvativ, 0, false));
                                }
                            }
                        }

                        // CBP rows match on the header keys only, and are written after all CBD
                        // and CBI lines of the same header.
                        sFilter = "CBPEXR = " + cStrings.sysQuotedStr(rDataRow["CBCEXR"].ToString()) + " AND CBPTPD = " + cStrings.sysQuotedStr(rDataRow["CBCTPD"].ToString()) + " AND CBPSER = " + cStrings.sysQuotedStr(rDataRow["CBCSER"].ToString()) + " AND CBPNDC = " + rDataRow["CBCNDC"].ToString();
                        foreach (DataRow rDetailDataRow in cDatabase.TRFDataSet.Tables["CBP"].Select(sFilter))
                        {
                            swTRFFile.WriteLine(cDatabase.pCreateTRFLine(dvFieldsFromTableP, "A", "CBP", rDetailDataRow, 0, false));
                        }
                    }
                }

                //DOCUMENTOS DE COMPRA ------------------------------------------------------------------
                if (cDatabase.TRFDataSet.Tables.IndexOf("DCC") >= 0)
                {
                    // Six views, one for each table written in this block; FOT gets a view here
                    // and another one in the SRV block.
                    DataView dvFieldsFromTableC = new DataView(cDefinitions.dtFieldsDefs, "FDVersion = " + cStrings.sysQuotedStr(sMSSProductVersion) + " AND FDTableID = 'DCC'", "FDIdx", DataViewRowState.CurrentRows);
                    DataView dvFieldsFromTableD = new DataView(cDefinitions.dtFieldsDefs, "FDVersion = " + cStrings.sysQuotedStr(sMSSProductVersion) + " AND FDTableID = 'DCL'", "FDIdx", DataViewRowState.CurrentRows);
                    DataView dvFieldsFromTableI = new DataView(cDefinitions.dtFieldsDefs, "FDVersion = " + cStrings.sysQuotedStr(sMSSProductVersion) + " AND FDTableID = 'DCT'", "FDIdx", DataViewRowState.CurrentRows);
                    DataView dvFieldsFromTableIins = new DataView(cDefinitions.dtFieldsDefs, "FDVersion = " + cStrings.sysQuotedStr(sMSSProductVersion) + " AND FDTableID = 'DCG'", "FDIdx", DataViewRowState.CurrentRows);
                    DataView dvFieldsFromTableP = new DataView(cDefinitions.dtFieldsDefs, "FDVersion = " + cStrings.sysQuotedStr(sMSSProductVersion) + " AND FDTableID = 'DCP'", "FDIdx", DataViewRowState.CurrentRows);
                    DataView dvFieldsFromTableS = new DataView(cDefinitions.dtFieldsDefs, "FDVersion = " + cStrings.sysQuotedStr(sMSSProductVersion) + " AND FDTableID = 'FOT'", "FDIdx", DataViewRowState.CurrentRows);
                    foreach (DataRow rDataRow in cDatabase.TRFDataSet.Tables["DCC"].Rows)
                    {
                        swTRFFile.WriteLine(cDatabase.pCreateTRFLine(dvFieldsFromTableC, "A", "DCC", rDataRow, 0, false));

                        // DCL is read without an IndexOf check. After each DCL line come its DCT,
                        // DCG and FOT rows, each filtered on the header keys plus DCLLIN.
                        sFilter = "DCLEXR = " + cStrings.sysQuotedStr(rDataRow["DCCEXR"].ToString()) + " AND DCLTPD = " + cStrings.sysQuotedStr(rDataRow["DCCTPD"].ToString()) + " AND DCLSER = " + cStrings.sysQuotedStr(rDataRow["DCCSER"].ToString()) + " AND DCLNDC = " + rDataRow["DCCNDC"].ToString();
                        foreach (DataRow rDetailDataRow in cDatabase.TRFDataSet.Tables["DCL"].Select(sFilter))
                        {
                            swTRFFile.WriteLine(cDatabase.pCreateTRFLine(dvFieldsFromTableD, "A", "DCL", rDetailDataRow, 0, false));

                            if (cDatabase.TRFDataSet.Tables.IndexOf("DCT") >= 0)
                            {
                                sFilter = "DCTEXR = " + cStrings.sysQuotedStr(rDataRow["DCCEXR"].ToString()) + " AND DCTTPD = " + cStrings.sysQuotedStr(rDataRow["DCCTPD"].ToString()) + " AND DCTSER = " + cStrings.sysQuotedStr(rDataRow["DCCSER"].ToString()) + " AND DCTNDC = " + rDataRow["DCCNDC"].ToString() + " AND DCTLIN = " + rDetailDataRow["DCLLIN"].ToString();
                                foreach (DataRow rDataIva in cDatabase.TRFDataSet.Tables["DCT"].Select(sFilter))
                                {
                                    swTRFFile.WriteLine(cDatabase.pCreateTRFLine(dvFieldsFromTableI, "A", "DCT", rDataIva, 0, false));
                                }
                            }

                            if (cDatabase.TRFDataSet.Tables.IndexOf("DCG") >= 0)
                            {
                                sFilter = "DCGEXR = " + cStrings.sysQuotedStr(rDataRow["DCCEXR"].ToString()) + " AND DCGTPD = " + cStrings.sysQuotedStr(rDataRow["DCCTPD"].ToString()) + " AND DCGSER = " + cStrings.sysQuotedStr(rDataRow["DCCSER"].ToString()) + " AND DCGNDC = " + rDataRow["DCCNDC"].ToString() + " AND DCGLIN = " + rDetailDataRow["DCLLIN"].ToString();
                                foreach (DataRow rDataIns in cDatabase.TRFDataSet.Tables["DCG"].Select(sFilter))
                                {
                                    swTRFFile.WriteLine(cDatabase.pCreateTRFLine(dvFieldsFromTableIins, "A", "DCG", rDataIns, 0, false));
                                }
                            }
                            if (cDatabase.TRFDataSet.Tables.IndexOf("FOT") >= 0)
                            {
                                sFilter = "FOTEXR = " + cStrings.sysQuotedStr(rDataRow["DCCEXR"].ToString()) + " AND FOTTPD = " + cStrings.sysQuotedStr(rDataRow["DCCTPD"].ToString()) + " AND FOTSER = " + cStrings.sysQuotedStr(rDataRow["DCCSER"].ToString()) + " AND FOTNDC = " + rDataRow["DCCNDC"].ToString() + " AND FOTLIN = " + rDetailDataRow["DCLLIN"].ToString();
                                foreach (DataRow rDataIns in cDatabase.TRFDataSet.Tables["FOT"].Select(sFilter))
                                {
                                    swTRFFile.WriteLine(cDatabase.pCreateTRFLine(dvFieldsFromTableS, "A", "FOT", rDataIns, 0, false));
                                }
                            }

                        }

                        // DCP rows follow all line-level rows of the same header and match on the
                        // header keys only.
                        if (cDatabase.TRFDataSet.Tables.IndexOf("DCP") >= 0)
                        {
                            sFilter = "DCPEXR = " + cStrings.sysQuotedStr(rDataRow["DCCEXR"].ToString()) + " AND DCPTPD = " + cStrings.sysQuotedStr(rDataRow["DCCTPD"].ToString()) + " AND DCPSER = " + cStrings.sysQuotedStr(rDataRow["DCCSER"].ToString()) + " AND DCPNDC = " + rDataRow["DCCNDC"].ToString();
                            foreach (DataRow rDetailDataRow in cDatabase.TRFDataSet.Tables["DCP"].Select(sFilter))
                            {
                                swTRFFile.WriteLine(cDatabase.pCreateTRFLine(dvFieldsFromTableP, "A", "DCP", rDetailDataRow, 0, false));
                            }
                        }
                    }
                }

                //DOCUMENTOS DE COMPRA ------------------------------------------------------------------
                if (cDatabase.TRFDataSet.Tables.IndexOf("RCC") >= 0)
                {
                    DataView dvFieldsFromTableC = new DataView(cDefinitions.dtFieldsDefs, "FDVersion = " + cStrings.sysQuotedStr(sMSSProductVersion) + " AND FDTableID = 'RCC'", "FDIdx", DataViewRowState.CurrentRows);
                    DataView dvFieldsFromTableD = new DataView(cDefinitions.dtFieldsDefs, "FDVersion = " + cStrings.sysQuotedStr(sMSSProductVersion) + " AND FDTableID = 'RCL'", "FDIdx", DataViewRowState.CurrentRows);
                    DataView dvFieldsFromTableI = new DataView(cDefinitions.dtFieldsDefs, "FDVersion = " + cStrings.sysQuotedStr(sMSSProductVersion) + " AND FDTableID = 'RCI'", "FDIdx", DataViewRowState.CurrentRows);
                    DataView dvFieldsFromTableP = new DataView(cDefinitions.dtFieldsDefs, "FDVersion = " + cStrings.sysQuotedStr(sMSSProductVersion) + " AND FDTableID = 'RCP'", "FDIdx", DataViewRowState.CurrentRows);
                    foreach (DataRow rDataRow in cDatabase.TRFDataSet.Tables["RCC"].Rows)
                    {
                        swTRFFile.WriteLine(cDatabase.pCreateTRFLine(dvFieldsFromTableC, "A", "RCC", rDataRow, 0, false));

                        // Same layout as CBC: each RCL line is followed by its RCI rows, then come
                        // the RCP rows. RCL and RCP are read without an IndexOf check.
                        sFilter = "RCLEXR = " + cStrings.sysQuotedStr(rDataRow["RCCEXR"].ToString()) + " AND RCLTPD = " + cStrings.sysQuotedStr(rDataRow["RCCTPD"].ToString()) + " AND RCLSER = " + cStrings.sysQuotedStr(rDataRow["RCCSER"].ToString()) + " AND RCLNDC = " + rDataRow["RCCNDC"].ToString();
                        foreach (DataRow rDetailDataRow in cDatabase.TRFDataSet.Tables["RCL"].Select(sFilter))
                        {
                            swTRFFile.WriteLine(cDatabase.pCreateTRFLine(dvFieldsFromTableD, "A", "RCL", rDetailDataRow, 0, false));

                            if (cDatabase.TRFDataSet.Tables.IndexOf("RCI") >= 0)
                            {
                                sFilter = "RCIEXR = " + cStrings.sysQuotedStr(rDataRow["RCCEXR"].ToString()) + " AND RCITPD = " + cStrings.sysQuotedStr(rDataRow["RCCTPD"].ToString()) + " AND RCISER = " + cStrings.sysQuotedStr(rDataRow["RCCSER"].ToString()) + " AND RCINDC = " + rDataRow["RCCNDC"].ToString() + " AND RCILIN = " + rDetailDataRow["RCLLIN"].ToString();
                                foreach (DataRow rRowIvativ in cDatabase.TRFDataSet.Tables["RCI"].Select(sFilter))
                                {
                                    swTRFFile.WriteLine(cDatabase.pCreateTRFLine(dvFieldsFromTableI, "A", "RCI", rRowIvativ, 0, false));
                                }
                            }
                        }

                        sFilter = "RCPEXR = " + cStrings.sysQuotedStr(rDataRow["RCCEXR"].ToString()) + " AND RCPTPD = " + cStrings.sysQuotedStr(rDataRow["RCCTPD"].ToString()) + " AND RCPSER = " + cStrings.sysQuotedStr(rDataRow["RCCSER"].ToString()) + " AND RCPNDC = " + rDataRow["RCCNDC"].ToString();
                        foreach (DataRow rDetailDataRow in cDatabase.TRFDataSet.Tables["RCP"].Select(sFilter))
                        {
                            swTRFFile.WriteLine(cDatabase.pCreateTRFLine(dvFieldsFromTableP, "A", "RCP", rDetailDataRow, 0, false));
                        }
                    }
                }

                //PEDIDOS BALCÃO ------------------------------------------------------------------
                if (cDatabase.TRFDataSet.Tables.IndexOf("DPS") >= 0)
                {
                    // DPS, RTV, VIS, EQP and AGD are written as flat lists with no detail rows.
                    DataView dvFieldsFromTable = new DataView(cDefinitions.dtFieldsDefs, "FDVersion = " + cStrings.sysQuotedStr(sMSSProductVersion) + " AND FDTableID = 'DPS'", "FDIdx", DataViewRowState.CurrentRows);
                    foreach (DataRow rDataRow in cDatabase.TRFDataSet.Tables["DPS"].Rows)
                    {
                        swTRFFile.WriteLine(cDatabase.pCreateTRFLine(dvFieldsFromTable, "A", "DPS", rDataRow, 0, false));
                    }
                }

                //RETORNOS ----------------------------------------------------------------------
                if (cDatabase.TRFDataSet.Tables.IndexOf("RTV") >= 0)
                {
                    DataView dvFieldsFromTable = new DataView(cDefinitions.dtFieldsDefs, "FDVersion = " + cStrings.sysQuotedStr(sMSSProductVersion) + " AND FDTableID = 'RTV'", "FDIdx", DataViewRowState.CurrentRows);
                    foreach (DataRow rDataRow in cDatabase.TRFDataSet.Tables["RTV"].Rows)
                    {
                        swTRFFile.WriteLine(cDatabase.pCreateTRFLine(dvFieldsFromTable, "A", "RTV", rDataRow, 0, false));
                    }
                }

                //VISTAS ------------------------------------------------------------------
                if (cDatabase.TRFDataSet.Tables.IndexOf("VIS") >= 0)
                {
                    DataView dvFieldsFromTable = new DataView(cDefinitions.dtFieldsDefs, "FDVersion = " + cStrings.sysQuotedStr(sMSSProductVersion) + " AND FDTableID = 'VIS'", "FDIdx", DataViewRowState.CurrentRows);
                    foreach (DataRow rDataRow in cDatabase.TRFDataSet.Tables["VIS"].Rows)
                    {
                        swTRFFile.WriteLine(cDatabase.pCreateTRFLine(dvFieldsFromTable, "A", "VIS", rDataRow, 0, false));
                    }
                }

                //STOCKS ------------------------------------------------------------------
                if (cDatabase.TRFDataSet.Tables.IndexOf("EQP") >= 0)
                {
                    DataView dvFieldsFromTable = new DataView(cDefinitions.dtFieldsDefs, "FDVersion = " + cStrings.sysQuotedStr(sMSSProductVersion) + " AND FDTableID = 'EQP'", "FDIdx", DataViewRowState.CurrentRows);
                    foreach (DataRow rDataRow in cDatabase.TRFDataSet.Tables["EQP"].Rows)
                    {
                        swTRFFile.WriteLine(cDatabase.pCreateTRFLine(dvFieldsFromTable, "A", "EQP", rDataRow, 0, false));
                    }
                }

                //CONTADORES DE STOCKS ------------------------------------------------------------------
                if (cDatabase.TRFDataSet.Tables.IndexOf("EQC") >= 0)
                {
                    DataView dvFieldsFromTable = new DataView(cDefinitions.dtFieldsDefs, "FDVersion = " + cStrings.sysQuotedStr(sMSSProductVersion) + " AND FDTableID = 'EQC'", "FDIdx", DataViewRowState.CurrentRows);
                    DataView dvFieldsFromTableEqr = new DataView(cDefinitions.dtFieldsDefs, "FDVersion = " + cStrings.sysQuotedStr(sMSSProductVersion) + " AND FDTableID = 'EQR'", "FDIdx", DataViewRowState.CurrentRows);

                    foreach (DataRow rDataRow in cDatabase.TRFDataSet.Tables["EQC"].Rows)
                    {
                        swTRFFile.WriteLine(cDatabase.pCreateTRFLine(dvFieldsFromTable, "A", "EQC", rDataRow, 0, false));

                        //Write Counters
                        sFilter = "EQREQC = " + cStrings.sysQuotedStr(rDataRow["EQCCOD"].ToString());
                        // EQR rows are linked to their EQC header through EQREQC = EQCCOD, a
                        // single quoted key. EQR is read without an IndexOf check.
                        foreach (DataRow rEqrCountRow in cDatabase.TRFDataSet.Tables["EQR"].Select(sFilter))
                        {
                            swTRFFile.WriteLine(cDatabase.pCreateTRFLine(dvFieldsFromTableEqr, "A", "EQR", rEqrCountRow, 0, false));
                        }
                    }
                }

                //ARMAZENS ------------------------------------------------------------------
                if (cDatabase.TRFDataSet.Tables.IndexOf("AGD") >= 0)
                {
                    DataView dvFieldsFromTable = new DataView(cDefinitions.dtFieldsDefs, "FDVersion = " + cStrings.sysQuotedStr(sMSSProductVersion) + " AND FDTableID = 'AGD'", "FDIdx", DataViewRowState.CurrentRows);
                    foreach (DataRow rDataRow in cDatabase.TRFDataSet.Tables["AGD"].Rows)
                    {
                        swTRFFile.WriteLine(cDatabase.pCreateTRFLine(dvFieldsFromTable, "A", "AGD", rDataRow, 0, false));
                    }
                }

                //EUNS ------------------------------------------------------------------
                if (cDatabase.TRFDataSet.Tables.IndexOf("TU1") >= 0)
                {
                    // TU1 to TU4 are four separate flat tables, and each one is written only when
                    // it was loaded.
                    DataView dvFieldsFromTable = new DataView(cDefinitions.dtFieldsDefs, "FDVersion = " + cStrings.sysQuotedStr(sMSSProductVersion) + " AND FDTableID = 'TU1'", "FDIdx", DataViewRowState.CurrentRows);
                    foreach (DataRow rDataRow in cDatabase.TRFDataSet.Tables["TU1"].Rows)
                    {
                        swTRFFile.WriteLine(cDatabase.pCreateTRFLine(dvFieldsFromTable, "A", "TU1", rDataRow, 0, false));
                    }
                }

                if (cDatabase.TRFDataSet.Tables.IndexOf("TU2") >= 0)
                {
                    DataView dvFieldsFromTable = new DataView(cDefinitions.dtFieldsDefs, "FDVersion = " + cStrings.sysQuotedStr(sMSSProductVersion) + " AND FDTableID = 'TU2'", "FDIdx", DataViewRowState.CurrentRows);
                    foreach (DataRow rDataRow in cDatabase.TRFDataSet.Tables["TU2"].Rows)
                    {
                        swTRFFile.WriteLine(cDatabase.pCreateTRFLine(dvFieldsFromTable, "A", "TU2", rDataRow, 0, false));
                    }
                }

                if (cDatabase.TRFDataSet.Tables.IndexOf("TU3") >= 0)
                {
                    DataView dvFieldsFromTable = new DataView(cDefinitions.dtFieldsDefs, "FDVersion = " + cStrings.sysQuotedStr(sMSSProductVersion) + " AND FDTableID = 'TU3'", "FDIdx", DataViewRowState.CurrentRows);
                    foreach (DataRow rDataRow in cDatabase.TRFDataSet.Tables["TU3"].Rows)
                    {
                        swTRFFile.WriteLine(cDatabase.pCreateTRFLine(dvFieldsFromTable, "A", "TU3", rDataRow, 0, false));
                    }
                }

                if (cDatabase.TRFDataSet.Tables.IndexOf("TU4") >= 0)
                {
                    DataView dvFieldsFromTable = new DataView(cDefinitions.dtFieldsDefs, "FDVersion = " + cStrings.sysQuotedStr(sMSSProductVersion) + " AND FDTableID = 'TU4'", "FDIdx", DataViewRowState.CurrentRows);
                    foreach (DataRow rDataRow in cDatabase.TRFDataSet.Tables["TU4"].Rows)
                    {
                        swTRFFile.WriteLine(cDatabase.pCreateTRFLine(dvFieldsFromTable, "A", "TU4", rDataRow, 0, false));
                    }
                }

                //CONJUNTO DE COMBINAÇÕES ------------------------------------------------------------------
                if (cDatabase.TRFDataSet.Tables.IndexOf("BCC") >= 0)
                {
                    DataView dvFieldsFromTableC = new DataView(cDefinitions.dtFieldsDefs, "FDVersion = " + cStrings.sysQuotedStr(sMSSProductVersion) + " AND FDTableID = 'BCC'", "FDIdx", DataViewRowState.CurrentRows);
                    DataView dvFieldsFromTableD = new DataView(cDefinitions.dtFieldsDefs, "FDVersion = " + cStrings.sysQuotedStr(sMSSProductVersion) + " AND FDTableID = 'BCL'", "FDIdx", DataViewRowState.CurrentRows);

                    foreach (DataRow rDataRow in cDatabase.TRFDataSet.Tables["BCC"].Rows)
                    {
                        swTRFFile.WriteLine(cDatabase.pCreateTRFLine(dvFieldsFromTableC, "A", "BCC", rDataRow, 0, false));

                        if (cDatabase.TRFDataSet.Tables.IndexOf("BCL") >= 0)
                        {
                            // BCL rows match on EXR, SER and NDC only; there is no TPD key for
                            // this pair.
                            sFilter = "BCLEXR = " + cStrings.sysQuotedStr(rDataRow["BCCEXR"].ToString()) + " AND BCLSER = " + cStrings.sysQuotedStr(rDataRow["BCCSER"].ToString()) + " AND BCLNDC = " + rDataRow["BCCNDC"].ToString();
                            foreach (DataRow rRowTransf in cDatabase.TRFDataSet.Tables["BCL"].Select(sFilter))
                            {
                                swTRFFile.WriteLine(cDatabase.pCreateTRFLine(dvFieldsFromTableD, "A", "BCL", rRowTransf, 0, false));
                            }
                        }
                    }
                }


                //ASSISTENCIA TECNICA ------------------------------------------------------------------
                if (cDatabase.TRFDataSet.Tables.IndexOf("SRV") >= 0)
                {
                    DataView dvFieldsFromTableC = new DataView(cDefinitions.dtFieldsDefs, "FDVersion = " + cStrings.sysQuotedStr(sMSSProductVersion) + " AND FDTableID = 'SRV'", "FDIdx", DataViewRowState.CurrentRows);
                    DataView dvFieldsFromTableS = new DataView(cDefinitions.dtFieldsDefs, "FDVersion = " + cStrings.sysQuotedStr(sMSSProductVersion) + " AND FDTableID = 'SEQ'", "FDIdx", DataViewRowState.CurrentRows);
                    DataView dvFieldsFromTableF = new DataView(cDefinitions.dtFieldsDefs, "FDVersion = " + cStrings.sysQuotedStr(sMSSProductVersion) + " AND FDTableID = 'SCL'", "FDIdx", DataViewRowState.CurrentRows);
                    DataView dvFieldsFromTableFot = new DataView(cDefinitions.dtFieldsDefs, "FDVersion = " + cStrings.sysQuotedStr(sMSSProductVersion) + " AND FDTableID = 'FOT'", "FDIdx", DataViewRowState.CurrentRows);
                    DataView dvFieldsFromTableI = new DataView(cDefinitions.dtFieldsDefs, "FDVersion = " + cStrings.sysQuotedStr(sMSSProductVersion) + " AND FDTableID = 'SIT'", "FDIdx", DataViewRowState.CurrentRows);
                    DataView dvFieldsFromTableM = new DataView(cDefinitions.dtFieldsDefs, "FDVersion = " + cStrings.sysQuotedStr(sMSSProductVersion) + " AND FDTableID = 'SMT'", "FDIdx", DataViewRowState.CurrentRows);
                    DataView dvFieldsFromTableN = new DataView(cDefinitions.dtFieldsDefs, "FDVersion = " + cStrings.sysQuotedStr(sMSSProductVersion) + " AND FDTableID = 'SLN'", "FDIdx", DataViewRowState.CurrentRows);
                    foreach (DataRow rDataRow in cDatabase.TRFDataSet.Tables["SRV"].Rows)
                    {
                        swTRFFile.WriteLine(cDatabase.pCreateTRFLine(dvFieldsFromTableC, "A", "SRV", rDataRow, 0, false));

                        // SEQ, SCL, FOT and SIT are each checked before use, so any of them may be
                        // absent while SRV rows are still written.
                        if (cDatabase.TRFDataSet.Tables.IndexOf("SEQ") >= 0)
                        {
                            sFilter = "SEQEXR = " + cStrings.sysQuotedStr(rDataRow["SRVEXR"].ToString()) + " AND SEQSER = " + cStrings.sysQuotedStr(rDataRow["SRVSER"].ToString()) + " AND SEQNDC = " + rDataRow["SRVNDC"].ToString();
                            foreach (DataRow rRowServicos in cDatabase.TRFDataSet.Tables["SEQ"].Select(sFilter))
                            {
                                swTRFFile.WriteLine(cDatabase.pCreateTRFLine(dvFieldsFromTableS, "A", "SEQ", rRowServicos, 0, false));
                            }
                        }

                        if (cDatabase.TRFDataSet.Tables.IndexOf("SCL") >= 0)
                        {
                            sFilter = "SCLEXR = " + cStrings.sysQuotedStr(rDataRow["SRVEXR"].ToString()) + " AND SCLSER = " + cStrings.sysQuotedStr(rDataRow["SRVSER"].ToString()) + " AND SCLNDC = " + rDataRow["SRVNDC"].ToString();
                            foreach (DataRow rRowFilhos in cDatabase.TRFDataSet.Tables["SCL"].Select(sFilter))
                            {
                                swTRFFile.WriteLine(cDatabase.pCreateTRFLine(dvFieldsFromTableF, "A", "SCL", rRowFilhos, 0, false));
                            }
                        }
                        if (cDatabase.TRFDataSet.Tables.IndexOf("FOT") >= 0)
                        {
                            // Under SRV, FOT rows are those with FOTTPD SRVC and FOTLIN 0, whereas
                            // the DCC block matches FOT rows to a document line.
                            sFilter = "FOTEXR = " + cStrings.sysQuotedStr(rDataRow["SRVEXR"].ToString()) + " AND FOTTPD = 'SRVC' AND FOTSER = " + cStrings.sysQuotedStr(rDataRow["SRVSER"].ToString()) + " AND FOTNDC = " + rDataRow["SRVNDC"].ToString() + " AND FOTLIN = 0";
                            foreach (DataRow rFotDataRow in cDatabase.TRFDataSet.Tables["FOT"].Select(sFilter))
                            {
                                swTRFFile.WriteLine(cDatabase.pCreateTRFLine(dvFieldsFromTableFot, "A", "FOT", rFotDataRow, 0, false));
                            }
                        }

                        if (cDatabase.TRFDataSet.Tables.IndexOf("SIT") >= 0)
                        {
                            sFilter = "SITEXR = " + cStrings.sysQuotedStr(rDataRow["SRVEXR"].ToString()) + " AND SITSER = " + cStrings.sysQuotedStr(rDataRow["SRVSER"].ToString()) + " AND SITNDC = " + rDataRow["SRVNDC"].ToString();
                            foreach (DataRow rRowTransf in cDatabase.TRFDataSet.Tables["SIT"].Select(sFilter))
                            {
                                swTRFFile.WriteLine(cDatabase.pCreateTRFLine(dvFieldsFromTableI, "A", "SIT", rRowTransf, 0, false));

                                if (cDatabase.TRFDataSet.Tables.IndexOf("SMT") >= 0)
                                {
                                    // SMT links to its SIT row through SMTLEQ = SITLIN. SLN below
                                    // adds SLNLIN = SMTLIN, giving three levels under each SRV
                                    // header: SIT, then SMT, then SLN.
                                    sFilter = "SMTEXR = " + cStrings.sysQuotedStr(rDataRow["SRVEXR"].ToString()) + " AND SMTSER = " + cStrings.sysQuotedStr(rDataRow["SRVSER"].ToString()) + " AND SMTNDC = " + rDataRow["SRVNDC"].ToString() + " AND SMTLEQ = " + rRowTransf["SITLIN"].ToString();
                                    foreach (DataRow rRowTransferencias in cDatabase.TRFDataSet.Tables["SMT"].Select(sFilter))
                                    {
                                        swTRFFile.WriteLine(cDatabase.pCreateTRFLine(dvFieldsFromTableM, "A", "SMT", rRowTransferencias, 0, false));

                                        if (cDatabase.TRFDataSet.Tables.IndexOf("SLN") >= 0)
                                        {
                                            sFilter = "SLNEXR = " + cStrings.sysQuotedStr(rDataRow["SRVEXR"].ToString()) + " AND SLNSER = " + cStrings.sysQuotedStr(rDataRow["SRVSER"].ToString()) + " AND SLNNDC = " + rDataRow["SRVNDC"].ToString() + " AND SLNLEQ = " + rRowTransf["SITLIN"].ToString() + " AND SLNLIN = " + rRowTransferencias["SMTLIN"].ToString();
                                            foreach (DataRow rRowSeries in cDatabase.TRFDataSet.Tables["SLN"].Select(sFilter))
                                            {
                                                swTRFFile.WriteLine(cDatabase.pCreateTRFLine(dvFieldsFromTableN, "A", "SLN", rRowSeries, 0, false));
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }

                //UTILIZADORES ------------------------------------------------------------------
                if (cDatabase.TRFDataSet.Tables.IndexOf("USR") >= 0)
                {
                    // USR, MSG and LOG close the file as flat lists.
                    DataView dvFieldsFromTable = new DataView(cDefinitions.dtFieldsDefs, "FDVersion = " + cStrings.sysQuotedStr(sMSSProductVersion) + " AND FDTableID = 'USR'", "FDIdx", DataViewRowState.CurrentRows);
                    foreach (DataRow rDataRow in cDatabase.TRFDataSet.Tables["USR"].Rows)
                    {
                        swTRFFile.WriteLine(cDatabase.pCreateTRFLine(dvFieldsFromTable, "A", "USR", rDataRow, 0, false));
                    }
                }

                //MENSAGENS ------------------------------------------------------------------
                if (cDatabase.TRFDataSet.Tables.IndexOf("MSG") >= 0)
                {
                    DataView dvFieldsFromTable = new DataView(cDefinitions.dtFieldsDefs, "FDVersion = " + cStrings.sysQuotedStr(sMSSProductVersion) + " AND FDTableID = 'MSG'", "FDIdx", DataViewRowState.CurrentRows);
                    foreach (DataRow rDataRow in cDatabase.TRFDataSet.Tables["MSG"].Rows)
                    {
                        swTRFFile.WriteLine(cDatabase.pCreateTRFLine(dvFieldsFromTable, "A", "MSG", rDataRow, 0, false));
                    }
                }

            //REGISTO UTILIZADORES  ------------------------------------------------------------------
            if (cDatabase.TRFDataSet.Tables.IndexOf("LOG") >= 0)
                {
                    DataView dvFieldsFromTable = new DataView(cDefinitions.dtFieldsDefs, "FDVersion = " + cStrings.sysQuotedStr(sMSSProductVersion) + " AND FDTableID = 'LOG'", "FDIdx", DataViewRowState.CurrentRows);
                    foreach (DataRow rDataRow in cDatabase.TRFDataSet.Tables["LOG"].Rows)
                    {
                        swTRFFile.WriteLine(cDatabase.pCreateTRFLine(dvFieldsFromTable, "A", "LOG", rDataRow, 0, false));
                    }
                }

                // Reached only when every write succeeded; the caller treats false as exit code
                // 99.
                bRetorno = true;
            }
            catch (Exception myerr)
            {
                cDatabase.pWriteException("Write TRF : " + myerr.Message);
            }

            return bRetorno;
        }

        /// <summary>
        /// Closes all database connections
        /// </summary>
        private void pEndProcess()
        {
            // Closes the definitions and TRF databases only when they report a connection, so the
            // method can be called at any stage of the run.
            if (cDatabase.Def_Database.bConnected)
            {
                cDatabase.Def_Database.CloseDatabase();
            }
            if (cDatabase.Trf_Database.bConnected)
            {
                cDatabase.Trf_Database.CloseDatabase();
            }

            // Environment.Exit ends the process here, so this method never returns to its caller.
            // Every call site that follows a failure relies on this: code after a pEndProcess call
            // only runs on the success path. The exit code is whatever iErrorCode holds at this
            // point. This file sets 1 for a loading failure, 2 for a text file not loaded or
            // applied, 5 for a failed move back to the terminal folder and 99 for a failed
            // conversion to PC.
            Environment.Exit(cDatabase.iErrorCode);
        }

    }
}
