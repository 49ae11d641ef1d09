/*
 * Loads a Settings object from the file named on the command line through AsConfig<Settings>,
 * shows the editor, loads the same file again, and prints every setting and then each ErrorLog
 * entry. Password is marked for encryption under a fixed key before the first load. An optional
 * second argument picks the editor kind by its enum name, and a third that is exactly binary
 * switches both loads to binary mode.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using AsConfigEditor;

namespace AsConfigEditorExample
{
    public enum Theme
    {
        Light,
        Dark
    }

    [Serializable]
    public class Proxy
    {
        public string Host { get; set; }
        public int Port { get; set; }
    }

    [Serializable]
    public class Recipient
    {
        public string Address { get; set; }
    }

    [Serializable]
    public class Settings
    {
        public string UserName { get; set; }
        public string Password { get; set; }
        public int Retries { get; set; }
        public decimal Rate { get; set; }
        public bool Enabled { get; set; }
        public DateTime LastRun { get; set; }
        public Theme Theme { get; set; }
        public Color Background { get; set; }
        public Proxy Proxy { get; set; }
        public List<Recipient> Recipients { get; set; }
    }

    static class Program
    {
        //AsConfigEditorExample.exe FILE [System|UserFriendly] [binary]
        [STAThread]
        static int Main(string[] args)
        {
            // Without a file argument it prints usage and exits with code 2.
            if (args.Length < 1)
            {
                Console.WriteLine("usage: AsConfigEditorExample.exe FILE [System|UserFriendly] [binary]");
                return 2;
            }
            bool binary = args.Length > 2 && args[2] == "binary";
            using (AsConfig<Settings> config = new AsConfig<Settings>())
            {
                config.EcnryptProperties("example secret", "Password");
                if (args.Length > 1)
                    config.UIType = (AsConfigEditorType)Enum.Parse(typeof(AsConfigEditorType), args[1]);
                config.LoadConfig(args[0], binary);
                Console.WriteLine("Editor closed: " + config.ShowEditor());
                // This second load of the same file comes after ShowEditor returns, so the values
                // printed are the ones read at that point.
                config.LoadConfig(args[0], binary);
                Settings s = config.Configuration;
                Console.WriteLine("UserName   = " + s.UserName);
                Console.WriteLine("Password   = " + s.Password);
                Console.WriteLine("Retries    = " + s.Retries);
                Console.WriteLine("Rate       = " + s.Rate);
                Console.WriteLine("Enabled    = " + s.Enabled);
                Console.WriteLine("LastRun    = " + s.LastRun);
                Console.WriteLine("Theme      = " + s.Theme);
                Console.WriteLine("Background = " + s.Background);
                // Reference-typed settings are checked for null before their members are read.
                if (s.Proxy != null)
                    Console.WriteLine("Proxy      = " + s.Proxy.Host + ":" + s.Proxy.Port);
                if (s.Recipients != null)
                    foreach (Recipient r in s.Recipients)
                        Console.WriteLine("Recipient  = " + r.Address);
                foreach (string error in config.ErrorLog)
                    Console.WriteLine("ErrorLog: " + error);
            }
            return 0;
        }
    }
}
