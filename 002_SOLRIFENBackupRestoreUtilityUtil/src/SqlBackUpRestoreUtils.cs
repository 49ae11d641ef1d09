/*
 * Runs full backups and restores of SQL Server databases over one SqlConnection kept by each
 * instance. Each public method opens that connection itself and closes it in a finally block, so
 * it must be closed between calls. RestoreDatabase chains the other queries: it reads the backup's
 * file list and creates the target database if it is missing, so the server gives it physical
 * files. It then reads those file paths and restores onto them with MOVE and REPLACE.
 * BackupDatabase and RestoreDatabase catch exceptions and report them through Failed, LastError
 * and ErrorList, while the query helpers let exceptions propagate to the caller.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;

namespace SOLRIFEN.BackupRestoreUtility.Utils
{
    /// <summary>
    /// Holds the physical data and log file paths of one database, as filled by
    /// GetExistingDbFilePath.
    /// </summary>
    public class DbFilesInfo
    {
        public string Database { get; set; }
        public string MdfPath { get; set; }
        public string LdfPath { get; set; }
    }

    public class SqlBackUpRestoreUtils
    {
        /// <summary>
        /// Failed is reset at the start of BackupDatabase, GetRestoreInfo and RestoreDatabase.
        /// ErrorList grows across calls and is not cleared here, and LastError holds the most
        /// recent message.
        /// </summary>
        public bool Failed { get; private set; }
        public List<string> ErrorList { get; private set; }
        public string LastError { get; private set; }
        private SqlConnection _Con;

        public SqlBackUpRestoreUtils(string Server, string Db, string UserID, string Password)
        {
            // Null arguments become empty strings, and the builder escapes values containing
            // characters such as ';' or '='.
            var builder = new SqlConnectionStringBuilder
            {
                DataSource = Server ?? string.Empty,
                InitialCatalog = Db ?? string.Empty,
                UserID = UserID ?? string.Empty,
                Password = Password ?? string.Empty
            };
            _Con = new SqlConnection(builder.ConnectionString);
            ErrorList = new List<string>();
        }

        /// <summary>
        /// Closing brackets are doubled so the name can sit inside the [ ] written by the SQL
        /// templates. For example, "a]b" becomes "a]]b", and [a]]b] then names a]b. No outer
        /// brackets are added here.
        /// </summary>
        private static string QuoteIdentifier(string name)
        {
            return (name ?? string.Empty).Replace("]", "]]");
        }

        public string BackupDatabase(string Database ,string PhysicalOutputFolder)
        {
            Failed = false;
            string res = string.Empty;
            // The database name is spliced in through %DB because USE and BACKUP DATABASE take
            // identifiers, not parameters. The path, media name and backup set name go in as
            // parameters.
            string sql = @"USE [%DB]
                BACKUP DATABASE [%DB]
                TO DISK = @Path
                    WITH FORMAT,
                        MEDIANAME = @MediaName,
                        NAME = @Name;"
                .Replace("%DB", QuoteIdentifier(Database));
            using (var cmd = new SqlCommand(sql, _Con))
            {
                // For "D:\bk" and "Sales" the target is "D:\bk\Sales.Bak". The path is opened by
                // the SQL Server process, so it names a location as seen from the server machine.
                cmd.Parameters.AddWithValue("@Path", PhysicalOutputFolder + "\\" + Database + ".Bak");
                cmd.Parameters.AddWithValue("@MediaName", Database + "_Backups");
                cmd.Parameters.AddWithValue("@Name", "Full Backup of " + Database);
                try
                {
                    _Con.Open();
                    // CommandTimeout is in seconds, so 20000 allows about 5.5 hours.
                    cmd.CommandTimeout = 20000;
                    cmd.ExecuteNonQuery();
                    res = PhysicalOutputFolder + "\\" + Database + ".Bak";
                    // The existence check runs in this process. The method returns an empty string
                    // when the file is not visible at that path from here, even if the backup
                    // itself ran.
                    if (!System.IO.File.Exists(res))
                        res = string.Empty;
                }
                catch (Exception ex)
                {
                    Failed = true;
                    ErrorList.Add(ex.Message);
                    LastError = ex.Message;
                }
                finally
                {
                    if (_Con.State == ConnectionState.Open)
                    {
                        _Con.Close();
                    }
                }
            }
            return res;
        }

        /// <summary>
        /// Fill opens and closes the closed connection itself and yields one row per file in the
        /// backup, including LogicalName and Type columns. Errors are not caught here.
        /// </summary>
        public DataTable GetRestoreInfo(string BackupFile)
        {
            Failed = false;
            var dt = new DataTable();
            using (var da = new SqlDataAdapter(@"RESTORE FILELISTONLY
                                FROM DISK = @BackupFile", _Con))
            {
                da.SelectCommand.Parameters.AddWithValue("@BackupFile", BackupFile ?? string.Empty);
                da.Fill(dt);

            }
            return dt;
        }

        public string GetMsSqlDataPath()
        {
            string res = string.Empty;
            try
            {
                _Con.Open();
                // The query cuts master's first file path just before "master.mdf", so
                // "C:\Data\master.mdf" yields "C:\Data\". LOWER makes the match independent of the
                // file name's case.
                using (var adapter = new SqlDataAdapter(@"SELECT SUBSTRING(
                                       physical_name,
                                       1,
                                       CHARINDEX(N'master.mdf', LOWER(physical_name)) - 1
                                   )
                            FROM   MASTER.sys.master_files
                            WHERE  database_id     = 1
                                   AND FILE_ID     = 1", _Con))
                {
                    using (var dt = new DataTable())
                    {
                        adapter.Fill(dt);
                        res = dt.Rows[0][0].ToString();
                    }
                }
            }
            finally
            {
                if (_Con.State == ConnectionState.Open)
                {
                    _Con.Close();
                }
            }
            return res;
        }

        public DbFilesInfo GetExistingDbFilePath(string Database)
        {
            DbFilesInfo res = null;
            try
            {
                _Con.Open();
                // Ordering by type puts data files (type 0) before log files (type 1). The first
                // row is taken as the data file and the first type 1 row as the log; First throws
                // if there is no log row.
                using (var adapter = new SqlDataAdapter(@"USE [%DB] SELECT * FROM sys.database_files AS df ORDER BY df.[type]".Replace("%DB", QuoteIdentifier(Database)), _Con))
                {
                    using (var dt = new DataTable())
                    {
                        adapter.Fill(dt);
                        string MdfPath = dt.Rows[0]["physical_name"].ToString();
                        string LdfPath = dt.Rows.Cast<DataRow>().First(r => r["type"].ToString() == "1")["physical_name"].ToString();
                        res = new DbFilesInfo { MdfPath = MdfPath, LdfPath = LdfPath,Database = Database };
                    }
                }
            }
            finally
            {
                if (_Con.State == ConnectionState.Open)
                {
                    _Con.Close();
                }
            }
            return res;
        }

        public void RestoreDatabase(string Database, string BackupFile)
        {
            Failed = false;

            GetMsSqlDataPath();
            // MOVE places the backup's logical files onto the physical paths the freshly created
            // database received. REPLACE lets the restore overwrite that database, and SET
            // MULTI_USER runs after the restore in the same batch.
            var sqlRestore = @"RESTORE DATABASE [%DB] 
                        FROM DISK = @BackupFile 
                        WITH 
                        MOVE @BakMdf 
                        TO @MdfPath,
                        MOVE @BakLdf 
                        TO @LdfPath,
                        REPLACE;
                        
                        ALTER DATABASE [%DB] SET MULTI_USER;".Replace("%DB", QuoteIdentifier(Database));
            // The existence test compares against the @DbName parameter, while CREATE DATABASE
            // uses the bracket-quoted identifier.
            string sqlCreate = @"IF NOT (EXISTS(SELECT * FROM MASTER.sys.databases WHERE name = @DbName))
                                        BEGIN
	                                        CREATE DATABASE [%DB]
                                        END 
                                        ".Replace("%DB", QuoteIdentifier(Database));
            using (var dt = GetRestoreInfo(BackupFile))
            {
                // The first file-list row is taken as the data file and the first row of Type "L"
                // as the log. These two logical names are the only ones given a MOVE.
                string MdfBackupLogicalName = dt.Rows[0]["LogicalName"].ToString();
                string LdfBackupLogicalName = dt.Rows.Cast<DataRow>().First(r => r["Type"].ToString() == "L")["LogicalName"].ToString();
                using (var cmd = new SqlCommand(sqlCreate, _Con))
                {
                    cmd.Parameters.AddWithValue("@DbName", Database ?? string.Empty);
                    try
                    {
                        // 3600 seconds (one hour) applies to both the create and the restore,
                        // because the same command object is reused.
                        cmd.CommandTimeout = 3600;
                        _Con.Open();
                        cmd.ExecuteNonQuery();
                        // The connection is closed here because GetExistingDbFilePath opens it
                        // itself, and opening an already open SqlConnection throws.
                        _Con.Close();
                        DbFilesInfo dbpaths = GetExistingDbFilePath(Database);
                        if(dbpaths != null)
                        {
                            _Con.Open();
                            cmd.CommandText = sqlRestore;
                            // These parameters are added beside @DbName, which stays in the
                            // collection but is not referenced by the restore text.
                            cmd.Parameters.AddWithValue("@BackupFile", BackupFile ?? string.Empty);
                            cmd.Parameters.AddWithValue("@BakMdf", MdfBackupLogicalName);
                            cmd.Parameters.AddWithValue("@MdfPath", dbpaths.MdfPath);
                            cmd.Parameters.AddWithValue("@BakLdf", LdfBackupLogicalName);
                            cmd.Parameters.AddWithValue("@LdfPath", dbpaths.LdfPath);
                            cmd.ExecuteNonQuery();
                        } else
                         throw new Exception("error getting FilesInfo of new db");

                    }
                    catch (Exception ex)
                    {
                        Failed = true;
                        LastError = ex.Message;
                        ErrorList.Add(ex.Message);
                    }
                    finally
                    {
                        if (_Con.State == ConnectionState.Open)
                        {
                            _Con.Close();
                        }
                    }
                }
            }
        }

    }
}
