/*
 * Checks ZipUtil's add and extract calls on archives in a fresh temporary folder. AddFileToZip
 * puts a file at the archive root and replaces an entry of the same name. AddSolrifenFileToZip
 * files it under a given folder path, which ExtractSOLRIFENFileRepository rebuilds on disk, while
 * Extract writes only file names. The last test builds an archive with System.IO.Packaging and
 * escaped part names to check that both extract calls unescape them.
 */
using System;
using System.IO;
using System.IO.Packaging;
using SOLRIFEN.BackupRestoreUtility.Utils;
using Xunit;

namespace Tests
{
    public class ZipTests
    {
        private readonly string _Dir = Path.Combine(Path.GetTempPath(), "zip" + Guid.NewGuid().ToString("N"));

        public ZipTests()
        {
            Directory.CreateDirectory(_Dir);
        }

        private string WriteFile(string Name, string Text)
        {
            string file = Path.Combine(_Dir, Name);
            File.WriteAllText(file, Text);
            return file;
        }

        [Fact]
        public void AddFileToZip_ThenExtract_WritesTheFileAtTheRoot_ReplacingAnEarlierOne()
        {
            string zip = Path.Combine(_Dir, "a.zip");
            ZipUtil.AddFileToZip(zip, WriteFile("a.txt", "one"));
            // The same file name is added again with new text, so the archive must end with one
            // entry holding the later content.
            ZipUtil.AddFileToZip(zip, WriteFile("a.txt", "two"));
            string output = Path.Combine(_Dir, "out");

            ZipUtil.Extract(zip, output);

            // Exactly one file in the output, at its root.
            Assert.Equal(new[] { Path.Combine(output, "a.txt") }, Directory.GetFiles(output));
            Assert.Equal("two", File.ReadAllText(Path.Combine(output, "a.txt")));
        }

        [Fact]
        public void AddSolrifenFileToZip_ThenExtractRepository_RebuildsRootAndFolder()
        {
            string zip = Path.Combine(_Dir, "r.zip");
            // The folder path is given with backslashes.
            ZipUtil.AddSolrifenFileToZip(zip, @"Root\Folder", WriteFile("v1.bin", "version"));

            ZipUtil.ExtractSOLRIFENFileRepository(zip, Path.Combine(_Dir, "repo"));

            Assert.Equal("version", File.ReadAllText(Path.Combine(_Dir, "repo", "Root", "Folder", "v1.bin")));
        }

        [Fact]
        public void ArchivesWrittenWithSlashesAndEscapes_ExtractTheSame()
        {
            string zip = Path.Combine(_Dir, "s.zip");
            // Part URIs use forward slashes and %20 escapes; Extract must drop the folders, and
            // the repository extract must rebuild them with spaces restored.
            using (Package package = Package.Open(zip, FileMode.Create))
            using (StreamWriter w = new StreamWriter(package.CreatePart(new Uri("/Root/My%20Folder/s%20t.txt", UriKind.Relative), "").GetStream()))
            {
                w.Write("slashes");
            }

            ZipUtil.Extract(zip, Path.Combine(_Dir, "flat"));
            ZipUtil.ExtractSOLRIFENFileRepository(zip, Path.Combine(_Dir, "repo"));

            Assert.Equal("slashes", File.ReadAllText(Path.Combine(_Dir, "flat", "s t.txt")));
            Assert.Equal("slashes", File.ReadAllText(Path.Combine(_Dir, "repo", "Root", "My Folder", "s t.txt")));
        }
    }
}
