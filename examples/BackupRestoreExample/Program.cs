/*
 * Exercises the backup helpers from the command line. It writes a text file into FOLDER, shares
 * that folder, and zips and extracts the file under a temp work folder, both plainly and under a
 * repository path. Given a DATABASE, it also backs that database up into FOLDER, zips and unzips
 * the backup, lists the files it holds and restores it as DATABASE_restored. The finally block
 * unshares the folder whether or not these steps throw.
 */
using System;
using System.IO;
using SOLRIFEN.BackupRestoreUtility.Utils;

namespace BackupRestoreExample
{
    static class Program
    {
        //BackupRestoreExample.exe FOLDER [DATABASE]; the SQL Server's address comes from SQL_SERVER
        static int Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.WriteLine("usage: BackupRestoreExample.exe FOLDER [DATABASE]");
                return 2;
            }
            string folder = Path.GetFullPath(args[0]);
            Directory.CreateDirectory(folder);
            string file = Path.Combine(folder, "example.txt");
            File.WriteAllText(file, "written at " + DateTime.Now);
            string work = Path.Combine(Path.GetTempPath(), "BackupRestoreExample");
            Directory.CreateDirectory(work);

            Console.WriteLine("Shared as " + NetworkShareUtils.ShareFolder(folder));
            try
            {
                string zip = Path.Combine(work, "files.zip");
                ZipUtil.AddFileToZip(zip, file);
                ZipUtil.Extract(zip, Path.Combine(work, "extracted"));
                Console.WriteLine("Extracted: " + File.ReadAllText(Path.Combine(work, "extracted", "example.txt")));

                string repositoryZip = Path.Combine(work, "repository.zip");
                ZipUtil.AddSolrifenFileToZip(repositoryZip, @"Root\Folder", file);
                ZipUtil.ExtractSOLRIFENFileRepository(repositoryZip, Path.Combine(work, "repository"));
                // The read expects the file under Root and Folder subfolders of the extraction
                // target, mirroring the path it was added under.
                Console.WriteLine("Repository: " + File.ReadAllText(Path.Combine(work, "repository", "Root", "Folder", "example.txt")));

                if (args.Length > 1)
                {
                    // Without SQL_SERVER it uses loopback with port 14330 after a comma, the
                    // host,port form of SQL Server connection strings.
                    string server = Environment.GetEnvironmentVariable("SQL_SERVER") ?? "127.0.0.1,14330";
                    string database = args[1];
                    SqlBackUpRestoreUtils sql = new SqlBackUpRestoreUtils(server, "master", "sa", "example");
                    string bak = sql.BackupDatabase(database, folder);
                    Console.WriteLine("Backup: " + bak + " Failed=" + sql.Failed + " LastError=" + sql.LastError);
                    // An empty path from BackupDatabase counts as no backup, and the whole restore
                    // part is skipped.
                    if (bak != "")
                    {
                        string bakZip = Path.Combine(work, "backup.zip");
                        ZipUtil.AddFileToZip(bakZip, bak);
                        ZipUtil.Extract(bakZip, Path.Combine(work, "backup"));
                        // The extracted backup is looked for under the name DATABASE.Bak in the
                        // extraction folder.
                        string extracted = Path.Combine(work, "backup", database + ".Bak");
                        foreach (System.Data.DataRow row in sql.GetRestoreInfo(extracted).Rows)
                            Console.WriteLine("In backup: " + row["LogicalName"] + " (" + row["Type"] + ")");
                        sql.RestoreDatabase(database + "_restored", extracted);
                        DbFilesInfo files = sql.GetExistingDbFilePath(database + "_restored");
                        Console.WriteLine("Restored: " + files.MdfPath + ", " + files.LdfPath + " Failed=" + sql.Failed + " LastError=" + sql.LastError);
                    }
                }
            }
            finally
            {
                // Only the last part of the folder path is passed to UnshareFolder.
                Console.WriteLine("Unshared: " + NetworkShareUtils.UnshareFolder(Path.GetFileName(folder)));
            }
            return 0;
        }
    }
}
