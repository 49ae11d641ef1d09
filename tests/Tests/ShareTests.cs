/*
 * Shares a fresh temporary folder over the network through NetworkShareUtils and removes the share
 * again; the share name is the folder's name. One test checks the returned UNC path and that
 * unsharing reports true only once; the other checks that sharing the same folder twice throws.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using SOLRIFEN.BackupRestoreUtility.Utils;
using Xunit;

namespace Tests
{
    public class ShareTests
    {
        private readonly string _Name = "share" + Guid.NewGuid().ToString("N");
        private readonly string _Folder;

        public ShareTests()
        {
            _Folder = Path.Combine(Path.GetTempPath(), _Name);
            Directory.CreateDirectory(_Folder);
        }

        [Fact]
        public void ShareFolder_GivesItsUncPath_AndUnshareRemovesItOnce()
        {
            // The expected UNC path uses this host's first IPv4 address.
            string ip = Dns.GetHostAddresses(Dns.GetHostName()).First(a => a.AddressFamily == AddressFamily.InterNetwork).ToString();

            Assert.Equal(@"\\" + ip + @"\" + _Name, NetworkShareUtils.ShareFolder(_Folder));

            Assert.True(NetworkShareUtils.UnshareFolder(_Name));
            Assert.False(NetworkShareUtils.UnshareFolder(_Name));
        }

        [Fact]
        public void ShareFolder_Twice_IsRefused()
        {
            NetworkShareUtils.ShareFolder(_Folder);
            try
            {
                Exception ex = Assert.Throws<Exception>(() => NetworkShareUtils.ShareFolder(_Folder));
                Assert.Equal("Unable to share directory.", ex.Message);
            }
            finally
            {
                // Unshared in finally so a failed assertion does not leave the share behind.
                NetworkShareUtils.UnshareFolder(_Name);
            }
        }
    }
}
