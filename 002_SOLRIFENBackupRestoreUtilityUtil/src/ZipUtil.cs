/*
 * Writes files into, and extracts them from, an Open Packaging Conventions archive using
 * System.IO.Packaging. AddFileToZip stores a file at the archive root and AddSolrifenFileToZip
 * stores it one folder level down; both replace any existing part of the same name and copy the
 * content through CopyStream. ExtractSOLRIFENFileRepository maps each part's last three URI
 * segments to root folder, file folder and file name under the output folder. Extract keeps only
 * the last segment and writes every part into one flat folder. Every method opens the package with
 * OpenOrCreate, so a missing archive path produces a new empty package instead of an error.
 */
using System;
using System.IO;
using System.IO.Packaging;

namespace SOLRIFEN.BackupRestoreUtility.Utils
{
    /// <summary>
    /// Holds the three trailing URI segments that ExtractSOLRIFENFileRepository turns into nested
    /// output folders and a file name.
    /// </summary>
    public class AsFileRepositoryItemPath
    {
        public string RootFolder { get; set; }
        public string FileFolder { get; set; }
        public string FileVersion { get; set; }
    }

    public static class ZipUtil
    {

        const long BUFFER_SIZE = 4096;

        public static void AddSolrifenFileToZip(string zipFilename, string FileFolder, string FileVersion)
        {
            using (Package zip = System.IO.Packaging.Package.Open(zipFilename, FileMode.OpenOrCreate))
            {
                // The part name joins FileFolder with only the file name of FileVersion, so the
                // source file's directory is not stored.
                Uri partUri = PackUriHelper.CreatePartUri(new Uri(@".\" + FileFolder + @"\" + System.IO.Path.GetFileName(FileVersion), UriKind.Relative));
                {
                    // CreatePart throws when the part already exists, so deleting it first makes a
                    // repeated add replace the stored content.
                    if (zip.PartExists(partUri))
                    {
                        zip.DeletePart(partUri);
                    }

                    // Parts are created with an empty content type and normal compression.
                    PackagePart packagePart = zip.CreatePart(partUri, "", CompressionOption.Normal);

                    using (FileStream streamBinaryFile = new FileStream(FileVersion, FileMode.Open, FileAccess.Read))
                    using (Stream outstream = packagePart.GetStream())
                    {
                        CopyStream(streamBinaryFile, outstream);
                    }
                }
            }
        }

        public static void AddFileToZip(string zipFilename, string Filename)
        {
            using (Package zip = System.IO.Packaging.Package.Open(zipFilename, FileMode.OpenOrCreate))
            {
                Uri partUri = PackUriHelper.CreatePartUri(new Uri(@".\" + System.IO.Path.GetFileName(Filename), UriKind.Relative));
                {
                    if (zip.PartExists(partUri))
                    {
                        zip.DeletePart(partUri);
                    }

                    PackagePart packagePart = zip.CreatePart(partUri, "", CompressionOption.Normal);

                    using (FileStream streamBinaryFile = new FileStream(Filename, FileMode.Open, FileAccess.Read))
                    using (Stream outstream = packagePart.GetStream())
                    {
                        CopyStream(streamBinaryFile, outstream);
                    }
                }
            }
        }

        static void CopyStream(System.IO.FileStream inputStream, System.IO.Stream outputStream)
        {
            // The buffer is the smaller of 4096 and the file length, so a 100-byte file gets a
            // 100-byte buffer. An empty file gets a zero-length buffer, Read returns 0 at once,
            // and an empty part is written.
            long bufferSize = inputStream.Length < BUFFER_SIZE ? inputStream.Length : BUFFER_SIZE;
            byte[] buffer = new byte[bufferSize];
            int bytesRead = 0;
            while ((bytesRead = inputStream.Read(buffer, 0, buffer.Length)) != 0)
            {
                outputStream.Write(buffer, 0, bytesRead);
            }
        }

        public static void ExtractSOLRIFENFileRepository(string ArchiveFilename, string OutputFolder)
        {
            if (!System.IO.Directory.Exists(OutputFolder))
            {
                System.IO.Directory.CreateDirectory(OutputFolder);
            }
            using (Package zip = System.IO.Packaging.Package.Open(ArchiveFilename, FileMode.OpenOrCreate))
            {
                foreach (PackagePart part in zip.GetParts())
                {
                    // A part "/Root/Docs/a.txt" gives RootFolder "Root", FileFolder "Docs" and
                    // FileVersion "a.txt". A part "/Docs/a.txt" written by AddSolrifenFileToZip
                    // gives an empty RootFolder, which Path.Combine turns into OutputFolder
                    // itself.
                    AsFileRepositoryItemPath itemPath = GetFileFolder(part.Uri);
                    string rootpath = System.IO.Path.Combine(OutputFolder, itemPath.RootFolder);
                    string outpath = System.IO.Path.Combine(rootpath, itemPath.FileFolder);
                    if(!System.IO.Directory.Exists(rootpath))
                        System.IO.Directory.CreateDirectory(rootpath);
                    if (!System.IO.Directory.Exists(outpath))
                        System.IO.Directory.CreateDirectory(outpath);
                    string outstreampath = System.IO.Path.Combine(outpath, itemPath.FileVersion);
                    // File.Create overwrites an existing output file of the same name.
                    using (Stream source = part.GetStream(FileMode.Open, FileAccess.Read))
                    using (Stream destination = System.IO.File.Create(outstreampath))
                    {
                        byte[] buffer = new byte[BUFFER_SIZE];
                        int read;
                        while ((read = source.Read(buffer, 0, buffer.Length)) > 0)
                        {
                            destination.Write(buffer, 0, read);
                        }
                    }
                }
            }

        }
        public static void Extract(string ArchiveFilename, string OutputFolder)
        {
            if (!System.IO.Directory.Exists(OutputFolder))
            {
                System.IO.Directory.CreateDirectory(OutputFolder);
            }
            using (Package zip = System.IO.Packaging.Package.Open(ArchiveFilename, FileMode.OpenOrCreate))
            {
                foreach (PackagePart part in zip.GetParts())
                {
                    // Only the file name is kept, so parts with the same name in different folders
                    // overwrite one another, and the last one enumerated remains.
                    string filename = GetFilenameFromUri(part.Uri);
                    string outstreampath = System.IO.Path.Combine( OutputFolder, filename);
                    using (Stream source = part.GetStream(FileMode.Open, FileAccess.Read))
                    using (Stream destination = System.IO.File.Create(outstreampath))
                    {
                        byte[] buffer = new byte[BUFFER_SIZE];
                        int read;
                        while ((read = source.Read(buffer, 0, buffer.Length)) > 0)
                        {
                            destination.Write(buffer, 0, read);
                        }
                    }
                }
            }
        }
        static AsFileRepositoryItemPath GetFileFolder(Uri uri)
        {
            AsFileRepositoryItemPath result = new AsFileRepositoryItemPath();
            string[] inputs = Uri.UnescapeDataString(uri.OriginalString).Split('/', '\\');
            //an escaped ".." would leave the output folder
            if (Array.IndexOf(inputs, "..") >= 0)
                throw new IOException("The part " + uri.OriginalString + " is outside the repository.");
            // The last three entries are read by index, so a URI splitting into fewer than three
            // pieces throws IndexOutOfRangeException.
            result.FileVersion = inputs[inputs.Length - 1];
            result.FileFolder = inputs[inputs.Length - 2];
            result.RootFolder = inputs[inputs.Length - 3];
            return result;
        }
        static string GetFilenameFromUri(Uri uri)
        {
            // Unescaping happens before the split, so "/a%20b.txt" gives the file name "a b.txt".
            string[] inputs = Uri.UnescapeDataString(uri.OriginalString).Split('/', '\\');
            return inputs[inputs.Length - 1];
        }

    }


}
