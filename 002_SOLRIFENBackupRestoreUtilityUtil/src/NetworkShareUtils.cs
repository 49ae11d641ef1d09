using System;
using System.IO;
using System.Linq;
using System.Management;
using System.Net;
using System.Net.Sockets;
using System.Security.AccessControl;
using System.Security.Principal;

namespace SOLRIFEN.BackupRestoreUtility.Utils
{
    public static class NetworkShareUtils
    {
        public static string ShareFolder(string Folder)
        {
            SecurityIdentifier everyoneSID = (SecurityIdentifier)new NTAccount("Everyone").Translate(typeof(SecurityIdentifier));
            byte[] sidArray = new byte[everyoneSID.BinaryLength];
            everyoneSID.GetBinaryForm(sidArray, 0);
            var everyone = new ManagementClass(new ManagementPath("Win32_Trustee"), null);
            everyone["Name"] = "Everyone";
            everyone["SID"] = sidArray;
            var dacl = new ManagementClass(new ManagementPath("Win32_Ace"), null);
            dacl["AccessMask"] = 2032127;
            dacl["AceFlags"] = AceFlags.ObjectInherit | AceFlags.ContainerInherit;
            dacl["AceType"] = AceType.AccessAllowed;
            dacl["Trustee"] = everyone;
            var sd = new ManagementClass(new ManagementPath("Win32_SecurityDescriptor"), null);
            sd["ControlFlags"] = 4;//SE_DACL_PRESENT 
            sd["DACL"] = new object[] { dacl };
            string path = Folder;
            string ShareName = System.IO.Path.GetFileName(Folder);
            string description = "";
            ManagementClass managementClass = new ManagementClass("win32_share");
            ManagementBaseObject inParams = managementClass.GetMethodParameters("Create");
            inParams["Description"] = description;
            inParams["Name"] = ShareName;
            inParams["Path"] = path;
            inParams["Type"] = 0x0; //Disk Drive 
            inParams["MaximumAllowed"] = null; //Unlimited 
            inParams["Password"] = null; //No Password 
            inParams["Access"] = sd; //Give access 
            ManagementBaseObject outParams = managementClass.InvokeMethod("Create", inParams, null);
            if ((uint)(outParams.Properties["ReturnValue"].Value) != 0)
            {
                throw new Exception("Unable to share directory.");
            }
            var  t =  Dns.GetHostAddresses(Dns.GetHostName()).ToList();
            string myip = "";
            foreach (System.Net.IPAddress ip in t)
            {
                if(ip.AddressFamily ==  System.Net.Sockets.AddressFamily.InterNetwork)
                {
                    myip = ip.ToString();
                    break;
                }
            }
            return @"\\" + myip + @"\" + ShareName;
        }

        public static bool UnshareFolder(string Folder)
        {
            bool result = false;
            ManagementObjectSearcher searcher = new ManagementObjectSearcher("select * from win32_share");
            ManagementClass managementClass = new ManagementClass("Win32_Share");
            foreach (ManagementObject mo2 in searcher.Get())
            {
                if (mo2["Type"].ToString() == "0" && mo2["Name"].ToString() == Folder)
                {
                    var x = mo2.InvokeMethod("delete", null, null);
                    if ((uint)(x).Properties["ReturnValue"].Value != 0)
                    {
                        result = false;
                    }
                    else
                        result = true;
                }
            }
            return result;
        }
    }
}
