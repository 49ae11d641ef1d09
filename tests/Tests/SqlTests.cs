/*
 * Backs up and restores throwaway databases through SqlBackUpRestoreUtils, whose server comes from
 * SQL_SERVER with a fallback. SeedAndBackUp writes known bytes as the database's .mdf in the
 * server's data folder and then backs up. The tests then read the backup's file list, restore it
 * under a new name and compare the restored .mdf bytes. Errors surface either through Failed,
 * LastError and ErrorList or as a SqlException, and each test pins which of the two a case uses.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using SOLRIFEN.BackupRestoreUtility.Utils;
using Xunit;

namespace Tests
{
    //against the SQL Server at SQL_SERVER (the stand-in that the test script starts)
    public class SqlTests
    {
        /// <summary>
        /// Eight hex characters of a GUID keep database names short but distinct per test.
        /// </summary>
        private readonly string _Db = "db" + Guid.NewGuid().ToString("N").Substring(0, 8);
        private readonly string _Folder = Path.Combine(Path.GetTempPath(), "bak" + Guid.NewGuid().ToString("N"));
        private readonly byte[] _Seed = { 1, 2, 3, 42 };
        private readonly SqlBackUpRestoreUtils _Sql = new SqlBackUpRestoreUtils(Environment.GetEnvironmentVariable("SQL_SERVER") ?? "127.0.0.1,14330", "master", "sa", "pw");

        public SqlTests()
        {
            Directory.CreateDirectory(_Folder);
        }

        private string SeedAndBackUp()
        {
            // The data path must end with its separator, since the file name is appended directly.
            File.WriteAllBytes(_Sql.GetMsSqlDataPath() + _Db + ".mdf", _Seed);
            return _Sql.BackupDatabase(_Db, _Folder);
        }

        [Fact]
        public void BackupDatabase_WritesTheBakFileInTheFolder()
        {
            string bak = SeedAndBackUp();

            // The returned path joins folder and name with a backslash and a .Bak extension.
            Assert.Equal(_Folder + "\\" + _Db + ".Bak", bak);
            Assert.True(File.Exists(Path.Combine(_Folder, _Db + ".Bak")));
            Assert.False(_Sql.Failed);
        }

        [Fact]
        public void RestoreInfo_AndDataPaths_DescribeTheBackupAndTheDatabase()
        {
            string bak = SeedAndBackUp();
            string dataPath = _Sql.GetMsSqlDataPath();

            DataTable info = _Sql.GetRestoreInfo(bak);
            DbFilesInfo files = _Sql.GetExistingDbFilePath(_Db);

            // Rows come back in order: the data file, then the log file whose logical name adds
            // _log.
            Assert.Equal(new[] { _Db, _Db + "_log" }, info.Rows.Cast<DataRow>().Select(r => (string)r["LogicalName"]));
            Assert.Equal(new[] { "D", "L" }, info.Rows.Cast<DataRow>().Select(r => (string)r["Type"]));
            Assert.Equal(dataPath + _Db + ".mdf", files.MdfPath);
            Assert.Equal(dataPath + _Db + "_log.ldf", files.LdfPath);
        }

        [Fact]
        public void RestoreDatabase_UnderANewName_CreatesItWithTheBackedUpData()
        {
            string bak = SeedAndBackUp();

            _Sql.RestoreDatabase(_Db + "copy", bak);

            Assert.False(_Sql.Failed, _Sql.LastError);
            // The restored copy's .mdf must hold exactly the seed bytes.
            Assert.Equal(_Seed, File.ReadAllBytes(_Sql.GetExistingDbFilePath(_Db + "copy").MdfPath));
        }

        [Fact]
        public void BackupDatabase_OfAMissingDatabase_ReturnsEmptyAndFails()
        {
            // No .mdf was seeded, so the backup fails: an empty string comes back and exactly one
            // error is recorded.
            Assert.Equal("", _Sql.BackupDatabase(_Db, _Folder));

            Assert.True(_Sql.Failed);
            Assert.Contains("Database '" + _Db + "' does not exist", _Sql.LastError);
            Assert.Single(_Sql.ErrorList);
        }

        [Fact]
        public void RestoreDatabase_FromAMissingFile_Throws()
        {
            // A missing backup file is not folded into Failed but surfaces as a SqlException
            // carrying number 3201.
            SqlException ex = Assert.Throws<SqlException>(() => _Sql.RestoreDatabase(_Db, Path.Combine(_Folder, "none.Bak")));

            Assert.Equal(3201, ex.Number);
        }

        [Fact]
        public void RestoreDatabase_WhenTheDatabaseCannotBeCreated_Fails()
        {
            string bak = SeedAndBackUp();

            // A slash in the name makes a file path the server cannot create, and that failure
            // lands in Failed and LastError rather than being thrown.
            _Sql.RestoreDatabase("no/such/folder", bak);

            Assert.True(_Sql.Failed);
            Assert.Contains("CREATE FILE", _Sql.LastError);
        }
    }
}
