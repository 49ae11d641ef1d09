/*
 * Creates and removes Windows disk shares through WMI. ShareFolder builds a security descriptor
 * whose single DACL entry grants the Everyone group full control, inherited by files and
 * subfolders. It then calls Win32_Share.Create, using the folder's last path segment as the share
 * name, and returns a UNC path built from the host's first IPv4 address. UnshareFolder scans every
 * Win32_Share instance and deletes the disk shares whose name equals its argument, so it expects a
 * share name rather than a full folder path. The two methods share no state.
 */
using System;
using System.IO;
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
            // Everyone's SID is resolved through NTAccount.Translate and copied into a byte array,
            // because the Win32_Trustee SID property takes the binary form.
            SecurityIdentifier everyoneSID = (SecurityIdentifier)new NTAccount("Everyone").Translate(typeof(SecurityIdentifier));
            byte[] sidArray = new byte[everyoneSID.BinaryLength];
            everyoneSID.GetBinaryForm(sidArray, 0);
            var everyone = new ManagementClass(new ManagementPath("Win32_Trustee"), null);
            everyone["Name"] = "Everyone";
            everyone["SID"] = sidArray;
            var ace = new ManagementClass(new ManagementPath("Win32_Ace"), null);
            ace["AccessMask"] = (int)FileSystemRights.FullControl;
            ace["AceFlags"] = AceFlags.ObjectInherit | AceFlags.ContainerInherit;
            ace["AceType"] = AceType.AccessAllowed;
            ace["Trustee"] = everyone;
            var sd = new ManagementClass(new ManagementPath("Win32_SecurityDescriptor"), null);
            sd["ControlFlags"] = (int)ControlFlags.DiscretionaryAclPresent;
            sd["DACL"] = new object[] { ace };
            // Path.GetFileName takes the last segment, so @"C:\Backups\Nightly" gives the share
            // name "Nightly"; a path ending in a backslash gives an empty name.
            string ShareName = Path.GetFileName(Folder);
            ManagementClass managementClass = new ManagementClass("win32_share");
            ManagementBaseObject inParams = managementClass.GetMethodParameters("Create");
            inParams["Description"] = "";
            inParams["Name"] = ShareName;
            inParams["Path"] = Folder;
            inParams["Type"] = 0x0; //Disk Drive 
            inParams["MaximumAllowed"] = null; //Unlimited 
            inParams["Password"] = null; //No Password 
            inParams["Access"] = sd; //Give access 
            ManagementBaseObject outParams = managementClass.InvokeMethod("Create", inParams, null);
            // Any nonzero ReturnValue from Create is treated as failure and stops before an
            // address is looked up.
            if ((uint)outParams.Properties["ReturnValue"].Value != 0)
            {
                throw new Exception("Unable to share directory.");
            }
            // Only the first IPv4 address reported by DNS is used. If there is none, myip stays
            // empty and the result for "Nightly" becomes @"\\\Nightly".
            var addresses = Dns.GetHostAddresses(Dns.GetHostName());
            string myip = "";
            foreach (IPAddress ip in addresses)
            {
                if(ip.AddressFamily == AddressFamily.InterNetwork)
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
            foreach (ManagementObject share in searcher.Get())
            {
                // Type "0" limits the match to disk-drive shares, and the string comparison is
                // ordinal and case-sensitive.
                if (share["Type"].ToString() == "0" && share["Name"].ToString() == Folder)
                {
                    // result reflects only the last matching share's delete, and stays false when
                    // no share matched.
                    var outParams = share.InvokeMethod("delete", null, null);
                    if ((uint)outParams.Properties["ReturnValue"].Value != 0)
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
