// Stand-in for Microsoft SQL Server, which can't be had off Windows: a small TDS server on
// 127.0.0.1 that answers the statements SqlBackUpRestoreUtils sends, and no others.
// Usage: mono SqlServer.exe PORT DATAFOLDER
// The data folder is the catalog: database x exists while x.mdf is in it, with the logical
// files x (data, x.mdf) and x_log (log, x_log.ldf). Backups are files in a format of its own.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace SqlServerStandIn
{
    class SqlError : Exception
    {
        public SqlError(int Number, string Message) : base(Message)
        {
            this.Number = Number;
        }

        public int Number { get; private set; }
    }

    class BackupFile
    {
        public string LogicalName;
        public string PhysicalName;
        public string Type;
        public byte[] Contents;
    }

    static class Program
    {
        #region -== Private Members ==-

        const string BackupMagic = "SQL-STAND-IN-BACKUP-1";
        const string Id = @"\[((?:[^\]]|\]\])*)\]";
        static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
        static readonly object _Lock = new object();
        static string _DataFolder;

        #endregion
        #region -== Start ==-

        static int Main(string[] args)
        {
            if (args.Length != 2)
            {
                Console.Error.WriteLine("usage: SqlServer.exe PORT DATAFOLDER");
                return 2;
            }
            _DataFolder = Path.GetFullPath(args[1]);
            Directory.CreateDirectory(_DataFolder);
            string master = Path.Combine(_DataFolder, "master.mdf");
            if (!File.Exists(master))
                File.WriteAllBytes(master, new byte[0]);
            TcpListener listener = new TcpListener(IPAddress.Loopback, int.Parse(args[0]));
            listener.Start();
            Console.WriteLine("SQL Server stand-in listening on 127.0.0.1:" + args[0] + ", data in " + _DataFolder);
            while (true)
            {
                TcpClient client = listener.AcceptTcpClient();
                new Thread(() => Serve(client)) { IsBackground = true }.Start();
            }
        }

        #endregion
        #region -== TDS ==-

        static void Serve(TcpClient Client)
        {
            using (Client)
            using (NetworkStream stream = Client.GetStream())
            {
                try
                {
                    int type;
                    byte[] message;
                    while ((message = ReadMessage(stream, out type)) != null)
                    {
                        // Only pre-login, login, batch and RPC messages are answered; any other
                        // message, such as a cancel (attention), is read and left unanswered,
                        // whereas SQL Server replies to a cancel.
                        if (type == 0x12)
                            WriteMessage(stream, PreLoginReply());
                        else if (type == 0x10)
                            WriteMessage(stream, LoginReply());
                        else if (type == 0x01 || type == 0x03)
                            WriteMessage(stream, Run(message, type == 0x03));
                    }
                }
                catch (IOException)
                {
                }
            }
        }

        static byte[] ReadMessage(Stream S, out int Type)
        {
            MemoryStream message = new MemoryStream();
            Type = 0;
            int status = 0;
            while ((status & 0x01) == 0)
            {
                byte[] header = ReadExactly(S, 8);
                if (header == null)
                    return null;
                Type = header[0];
                status = header[1];
                int length = (header[2] << 8) | header[3];
                byte[] payload = ReadExactly(S, length - 8);
                if (payload == null)
                    return null;
                message.Write(payload, 0, payload.Length);
            }
            return message.ToArray();
        }

        static byte[] ReadExactly(Stream S, int Count)
        {
            byte[] buffer = new byte[Count];
            for (int read = 0, n; read < Count; read += n)
            {
                n = S.Read(buffer, read, Count - read);
                if (n == 0)
                    return null;
            }
            return buffer;
        }

        static void WriteMessage(Stream S, byte[] Payload)
        {
            const int size = 4096 - 8;
            int offset = 0;
            byte packetId = 1;
            do
            {
                int length = Math.Min(size, Payload.Length - offset);
                bool last = offset + length == Payload.Length;
                byte[] header = { 0x04, (byte)(last ? 1 : 0), (byte)((length + 8) >> 8), (byte)(length + 8), 0, 0, packetId++, 0 };
                S.Write(header, 0, 8);
                S.Write(Payload, offset, length);
                offset += length;
            }
            while (offset < Payload.Length);
            S.Flush();
        }

        static byte[] PreLoginReply()
        {
            //VERSION at 11 (6 bytes), ENCRYPTION at 17 (1 byte: not supported), terminator
            return new byte[] { 0x00, 0, 11, 0, 6, 0x01, 0, 17, 0, 1, 0xFF, 14, 0, 0, 0, 0, 0, 0x02 };
        }

        /// <summary>
        /// Every login gets this success reply: the user name and password are never read, while
        /// SQL Server checks them and refuses a bad login with error 18456.
        /// </summary>
        static byte[] LoginReply()
        {
            BinaryWriter w = new BinaryWriter(new MemoryStream());
            w.Write((byte)0xE3);
            w.Write((short)8);
            w.Write((byte)7);
            w.Write((byte)5);
            w.Write(Collation);
            w.Write((byte)0);
            const string program = "SQL Server stand-in";
            w.Write((byte)0xAD);
            w.Write((short)(1 + 4 + 1 + program.Length * 2 + 4));
            w.Write((byte)1);
            w.Write(new byte[] { 0x74, 0x00, 0x00, 0x04 });
            WriteBVarChar(w, program);
            w.Write(new byte[] { 14, 0, 0, 1 });
            WriteDone(w, 0, 0);
            return ((MemoryStream)w.BaseStream).ToArray();
        }

        static void WriteDone(BinaryWriter W, short Status, long Count)
        {
            W.Write((byte)0xFD);
            W.Write(Status);
            W.Write((short)0xC1);
            W.Write(Count);
        }

        static void WriteBVarChar(BinaryWriter W, string Text)
        {
            W.Write((byte)Text.Length);
            W.Write(Encoding.Unicode.GetBytes(Text));
        }

        static byte[] Run(byte[] Message, bool IsRpc)
        {
            BinaryWriter w = new BinaryWriter(new MemoryStream());
            try
            {
                BinaryReader r = new BinaryReader(new MemoryStream(Message));
                r.ReadBytes(r.ReadInt32() - 4);
                string sql;
                Dictionary<string, string> parameters = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                if (IsRpc)
                {
                    // Only one procedure, given by its number, is taken, with the statement text
                    // as its first parameter and the second skipped; a procedure called by name or
                    // by any other number fails with 2812 here, though SQL Server would run it.
                    if (r.ReadUInt16() != 0xFFFF || r.ReadUInt16() != 10)
                        throw new SqlError(2812, "Could not find stored procedure.");
                    r.ReadUInt16();
                    sql = ReadParameter(r, out string name);
                    ReadParameter(r, out name);
                    while (r.BaseStream.Position < r.BaseStream.Length)
                    {
                        string value = ReadParameter(r, out name);
                        parameters[name] = value;
                    }
                }
                else
                {
                    sql = Encoding.Unicode.GetString(r.ReadBytes(Message.Length - (int)r.BaseStream.Position));
                }
                List<string[]> rows = new List<string[]>();
                string[] columns;
                lock (_Lock)
                {
                    // Statements run one at a time under a single lock across all connections,
                    // unlike SQL Server, which runs the statements of different sessions
                    // concurrently.
                    columns = Execute(sql, parameters, rows);
                }
                if (columns != null)
                {
                    w.Write((byte)0x81);
                    w.Write((short)columns.Length);
                    foreach (string column in columns)
                    {
                        w.Write(0);
                        w.Write((short)1);
                        w.Write((byte)0xE7);
                        w.Write((short)8000);
                        w.Write(Collation);
                        WriteBVarChar(w, column);
                    }
                    foreach (string[] row in rows)
                    {
                        w.Write((byte)0xD1);
                        foreach (string value in row)
                        {
                            byte[] data = Encoding.Unicode.GetBytes(value);
                            w.Write((short)data.Length);
                            w.Write(data);
                        }
                    }
                }
                WriteDone(w, 0x10, columns == null ? 1 : rows.Count);
            }
            catch (Exception ex)
            {
                SqlError error = ex as SqlError ?? new SqlError(50000, ex.Message);
                byte[] text = Encoding.Unicode.GetBytes(error.Message);
                const string server = "STANDIN";
                w.Write((byte)0xAA);
                w.Write((short)(4 + 1 + 1 + 2 + text.Length + 1 + server.Length * 2 + 1 + 4));
                w.Write(error.Number);
                w.Write((byte)1);
                w.Write((byte)16);
                w.Write((short)(text.Length / 2));
                w.Write(text);
                WriteBVarChar(w, server);
                w.Write((byte)0);
                w.Write(1);
                WriteDone(w, 0x02, 0);
            }
            return ((MemoryStream)w.BaseStream).ToArray();
        }

        static string ReadParameter(BinaryReader R, out string Name)
        {
            Name = Encoding.Unicode.GetString(R.ReadBytes(R.ReadByte() * 2));
            R.ReadByte();
            //NVARCHAR up to 4000 characters only: what the statements' parameters are
            if (R.ReadByte() != 0xE7 || R.ReadUInt16() == 0xFFFF)
                throw new SqlError(8016, "The parameter " + Name + " has a type that this server does not take.");
            R.ReadBytes(5);
            ushort length = R.ReadUInt16();
            return length == 0xFFFF ? null : Encoding.Unicode.GetString(R.ReadBytes(length));
        }

        #endregion
        #region -== Statements ==-

        //runs one statement; gives the result set's columns (rows into Rows), or null when it has none
        static string[] Execute(string Sql, Dictionary<string, string> Parameters, List<string[]> Rows)
        {
            string sql = Regex.Replace(Sql.Trim(), @"\s+", " ");
            Match m;
            if (Matches(sql, @"^SELECT SUBSTRING\( physical_name, 1, CHARINDEX\(N'master\.mdf', LOWER\(physical_name\)\) - 1 \) FROM MASTER\.sys\.master_files WHERE database_id = 1 AND FILE_ID = 1$", out m))
            {
                Rows.Add(new[] { _DataFolder + Path.DirectorySeparatorChar });
                return new[] { "" };
            }
            if (Matches(sql, @"^IF NOT \(EXISTS\(SELECT \* FROM MASTER\.sys\.databases WHERE name = (@\w+)\)\) BEGIN CREATE DATABASE " + Id + " END$", out m))
            {
                if (!Exists(Parameter(Parameters, m.Groups[1].Value)))
                    CreateDatabase(Name(m.Groups[2]));
                return null;
            }
            if (Matches(sql, @"^USE " + Id + @" SELECT \* FROM sys\.database_files AS df ORDER BY df\.\[type\]$", out m))
            {
                foreach (BackupFile file in DatabaseFiles(Name(m.Groups[1])))
                    Rows.Add(new[] { file.Type == "D" ? "0" : "1", file.LogicalName, file.PhysicalName });
                return new[] { "type", "name", "physical_name" };
            }
            if (Matches(sql, @"^USE " + Id + " BACKUP DATABASE " + Id + @" TO DISK = (@\w+) WITH FORMAT, MEDIANAME = (@\w+), NAME = (@\w+);?$", out m))
            {
                DatabaseFiles(Name(m.Groups[1]));
                Backup(Name(m.Groups[2]), Parameter(Parameters, m.Groups[3].Value), Parameter(Parameters, m.Groups[4].Value), Parameter(Parameters, m.Groups[5].Value));
                return null;
            }
            if (Matches(sql, @"^RESTORE FILELISTONLY FROM DISK = (@\w+)$", out m))
            {
                foreach (BackupFile file in ReadBackup(Parameter(Parameters, m.Groups[1].Value)))
                    Rows.Add(new[] { file.LogicalName, file.PhysicalName, file.Type });
                // Only three columns come back, all as text; SQL Server's RESTORE FILELISTONLY
                // gives many more, such as FileGroupName and Size.
                return new[] { "LogicalName", "PhysicalName", "Type" };
            }
            if (Matches(sql, @"^RESTORE DATABASE " + Id + @" FROM DISK = (@\w+) WITH MOVE (@\w+) TO (@\w+), MOVE (@\w+) TO (@\w+), REPLACE; ALTER DATABASE " + Id + " SET MULTI_USER;?$", out m))
            {
                List<BackupFile> files = ReadBackup(Parameter(Parameters, m.Groups[2].Value));
                for (int i = 3; i <= 5; i += 2)
                {
                    string logicalName = Parameter(Parameters, m.Groups[i].Value);
                    BackupFile file = files.Find(f => f.LogicalName == logicalName);
                    if (file == null)
                        throw new SqlError(3234, "Logical file '" + logicalName + "' is not part of database '" + Name(m.Groups[1]) + "'. Use RESTORE FILELISTONLY to list the logical file names.");
                    File.WriteAllBytes(Local(Parameter(Parameters, m.Groups[i + 1].Value)), file.Contents);
                }
                // The restored database counts as existing only if a MOVE target is the data
                // folder's NAME.mdf; otherwise the files are still written and then error 911 is
                // returned, whereas SQL Server records any MOVE location in its catalog.
                DatabaseFiles(Name(m.Groups[7]));
                return null;
            }
            // Any statement text other than the shapes matched above gets error 102, even valid
            // T-SQL that SQL Server would run.
            throw new SqlError(102, "Incorrect syntax near '" + sql.Split(' ')[0] + "'.");
        }

        static bool Matches(string Sql, string Pattern, out Match M)
        {
            M = Regex.Match(Sql, Pattern, RegexOptions.IgnoreCase);
            return M.Success;
        }

        static string Name(Group G)
        {
            return G.Value.Replace("]]", "]");
        }

        static string Parameter(Dictionary<string, string> Parameters, string Name)
        {
            string value;
            if (!Parameters.TryGetValue(Name, out value))
                throw new SqlError(137, "Must declare the scalar variable \"" + Name + "\".");
            return value;
        }

        //like SQL Server on Windows, '\' separates a path's parts
        static string Local(string SqlPath)
        {
            return (SqlPath ?? string.Empty).Replace('\\', Path.DirectorySeparatorChar);
        }

        static string DataFile(string Database, bool IsLog)
        {
            return Path.Combine(_DataFolder, Database + (IsLog ? "_log.ldf" : ".mdf"));
        }

        static bool Exists(string Database)
        {
            return !string.IsNullOrEmpty(Database) && File.Exists(DataFile(Database, false));
        }

        static void CreateDatabase(string Database)
        {
            foreach (bool isLog in new[] { false, true })
            {
                try
                {
                    // Both files are created empty, while the new files of a SQL Server database
                    // already hold pages copied from model.
                    File.WriteAllBytes(DataFile(Database, isLog), new byte[0]);
                }
                catch (Exception ex)
                {
                    throw new SqlError(5123, "CREATE FILE encountered operating system error (" + ex.Message + ") while attempting to open or create the physical file '" + DataFile(Database, isLog) + "'.");
                }
            }
        }

        //the data file then the log file of a database that exists
        static List<BackupFile> DatabaseFiles(string Database)
        {
            if (!Exists(Database))
                throw new SqlError(911, "Database '" + Database + "' does not exist. Make sure that the name is entered correctly.");
            List<BackupFile> files = new List<BackupFile>();
            foreach (bool isLog in new[] { false, true })
            {
                string path = DataFile(Database, isLog);
                files.Add(new BackupFile
                {
                    LogicalName = Database + (isLog ? "_log" : ""),
                    PhysicalName = path,
                    Type = isLog ? "L" : "D"
                });
            }
            return files;
        }

        static SqlError DeviceError(string Device, Exception Ex)
        {
            return new SqlError(3201, "Cannot open backup device '" + Device + "'. Operating system error (" + Ex.Message + ").");
        }

        static void Backup(string Database, string Device, string MediaName, string BackupName)
        {
            List<BackupFile> files = DatabaseFiles(Database);
            try
            {
                using (BinaryWriter w = new BinaryWriter(File.Create(Local(Device))))
                {
                    w.Write(BackupMagic);
                    w.Write(MediaName ?? string.Empty);
                    w.Write(BackupName ?? string.Empty);
                    w.Write(files.Count);
                    foreach (BackupFile file in files)
                    {
                        file.Contents = File.Exists(file.PhysicalName) ? File.ReadAllBytes(file.PhysicalName) : new byte[0];
                        w.Write(file.LogicalName);
                        w.Write(file.PhysicalName);
                        w.Write(file.Type);
                        w.Write(file.Contents.Length);
                        w.Write(file.Contents);
                    }
                }
            }
            catch (IOException ex)
            {
                throw DeviceError(Device, ex);
            }
            catch (UnauthorizedAccessException ex)
            {
                throw DeviceError(Device, ex);
            }
        }

        static List<BackupFile> ReadBackup(string Device)
        {
            byte[] data;
            try
            {
                data = File.ReadAllBytes(Local(Device));
            }
            catch (Exception ex)
            {
                throw DeviceError(Device, ex);
            }
            List<BackupFile> files = new List<BackupFile>();
            try
            {
                BinaryReader r = new BinaryReader(new MemoryStream(data));
                if (r.ReadString() != BackupMagic)
                    throw new InvalidDataException();
                r.ReadString();
                r.ReadString();
                for (int i = r.ReadInt32(); i > 0; i--)
                    files.Add(new BackupFile { LogicalName = r.ReadString(), PhysicalName = r.ReadString(), Type = r.ReadString(), Contents = r.ReadBytes(r.ReadInt32()) });
            }
            catch (Exception)
            {
                throw new SqlError(3241, "The media family on device '" + Device + "' is incorrectly formed. SQL Server cannot process this media family.");
            }
            return files;
        }

        #endregion
    }
}
