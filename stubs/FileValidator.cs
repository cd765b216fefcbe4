// Stand-in for the FileValidator of the HP.SUDFClient.Common library, which can't be had here: it
// checks downloaded files before they are run. This stand-in checks that a file is a PE file that
// carries an Authenticode signature, that a path is a plain full path, and that a path text holds
// nothing a command line could act on.
using System;
using System.IO;
using System.Security.Cryptography.X509Certificates;

namespace HP.SUDFClient.Common
{
    public static class FileValidator
    {
        // WIN_CERTIFICATE type of an Authenticode (PKCS #7 signed data) entry.
        private const ushort WinCertTypePkcsSignedData = 0x0002;

        // Index of the certificate table in the optional header's data directories.
        private const int SecurityDirectoryIndex = 4;

        // Characters that may not appear in a Windows path, checked the same way on every system.
        private static readonly char[] _invalidPathChars = { '"', '<', '>', '|', '*', '?' };

        // Characters that would let a path text chain or redirect a command.
        private static readonly char[] _commandChars = { '&', '|', ';', '<', '>', '`', '"', '\'' };

        /// <summary>
        /// True when the file exists, is a PE file whose certificate table holds a PKCS #7
        /// signed-data entry inside the file, and a signer certificate can be read from it. The
        /// certificate chain is not judged here.
        /// </summary>
        public static bool VerifyHPSignature(string path)
        {
            try
            {
                if (string.IsNullOrEmpty(path) || !File.Exists(path))
                {
                    return false;
                }

                if (!HasCertificateTable(path))
                {
                    return false;
                }

                X509Certificate certificate = X509Certificate.CreateFromSignedFile(path);
                return certificate != null && certificate.GetRawCertData() != null && certificate.GetRawCertData().Length > 0;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// True for a rooted, full path of an existing file: no invalid characters, no "." or ".."
        /// segments and, on Windows, no drive-relative form such as "C:file.exe".
        /// </summary>
        public static bool VerifyFilePath(string path)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(path) || HasControlChar(path) || path.IndexOfAny(_invalidPathChars) >= 0)
                {
                    return false;
                }

                if (!Path.IsPathRooted(path))
                {
                    return false;
                }

                if (IsWindows())
                {
                    // A rooted Windows path must start with a drive and a separator, or be a UNC
                    // path. "\file" and "C:file" depend on the current drive or folder.
                    string root = Path.GetPathRoot(path);
                    bool driveRoot = root.Length >= 3 && root[1] == ':' && (root[2] == '\\' || root[2] == '/');
                    bool uncRoot = root.StartsWith(@"\\", StringComparison.Ordinal);
                    if (!driveRoot && !uncRoot)
                    {
                        return false;
                    }

                    // A colon is only allowed right after the drive letter, so alternate data
                    // streams such as "a.exe:hidden" are refused.
                    if (path.IndexOf(':', 2) >= 0)
                    {
                        return false;
                    }
                }

                foreach (string segment in path.Split('\\', '/'))
                {
                    if (segment == "." || segment == "..")
                    {
                        return false;
                    }
                }

                return File.Exists(path);
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// True for a non-empty path or file name text with no invalid path characters, no
        /// control characters and no command separators, redirections, back ticks or quotes. A
        /// colon is allowed only as a drive letter's ("C:").
        /// </summary>
        public static bool IsValidFileFormat(string fileName)
        {
            if (string.IsNullOrWhiteSpace(fileName))
            {
                return false;
            }

            if (HasControlChar(fileName) || fileName.IndexOfAny(_invalidPathChars) >= 0 || fileName.IndexOfAny(_commandChars) >= 0)
            {
                return false;
            }

            int colon = fileName.IndexOf(':');
            if (colon >= 0)
            {
                bool driveColon = colon == 1 && char.IsLetter(fileName[0]);
                if (!driveColon || fileName.IndexOf(':', colon + 1) >= 0)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Reads the PE headers and tells whether the certificate table (data directory 4) names
        /// a WIN_CERTIFICATE entry of PKCS #7 signed data that lies wholly inside the file.
        /// </summary>
        internal static bool HasCertificateTable(string path)
        {
            using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
            using (BinaryReader reader = new BinaryReader(stream))
            {
                long length = stream.Length;
                if (length < 0x40)
                {
                    return false;
                }

                // DOS header: "MZ", and at 0x3C the offset of the PE signature.
                if (reader.ReadUInt16() != 0x5A4D)
                {
                    return false;
                }

                stream.Position = 0x3C;
                long peOffset = reader.ReadUInt32();
                if (peOffset + 24 > length)
                {
                    return false;
                }

                stream.Position = peOffset;
                if (reader.ReadUInt32() != 0x00004550)
                {
                    return false;
                }

                // COFF header (20 bytes); the optional header size is at offset 16 in it.
                stream.Position = peOffset + 4 + 16;
                ushort optionalHeaderSize = reader.ReadUInt16();
                long optionalHeader = peOffset + 24;
                if (optionalHeader + optionalHeaderSize > length)
                {
                    return false;
                }

                stream.Position = optionalHeader;
                ushort magic = reader.ReadUInt16();
                int rvaCountOffset;
                if (magic == 0x10B)
                {
                    rvaCountOffset = 92;
                }
                else if (magic == 0x20B)
                {
                    rvaCountOffset = 108;
                }
                else
                {
                    return false;
                }

                int directoriesOffset = rvaCountOffset + 4;
                if (optionalHeaderSize < directoriesOffset + (SecurityDirectoryIndex + 1) * 8)
                {
                    return false;
                }

                stream.Position = optionalHeader + rvaCountOffset;
                uint directoryCount = reader.ReadUInt32();
                if (directoryCount <= SecurityDirectoryIndex)
                {
                    return false;
                }

                // The certificate table's "address" is a file offset, not a virtual address.
                stream.Position = optionalHeader + directoriesOffset + SecurityDirectoryIndex * 8;
                long tableOffset = reader.ReadUInt32();
                long tableSize = reader.ReadUInt32();
                if (tableOffset == 0 || tableSize < 8 || tableOffset + tableSize > length)
                {
                    return false;
                }

                // First WIN_CERTIFICATE: length, revision, certificate type, then the data.
                stream.Position = tableOffset;
                long entryLength = reader.ReadUInt32();
                ushort revision = reader.ReadUInt16();
                ushort certificateType = reader.ReadUInt16();
                if (entryLength <= 8 || entryLength > tableSize)
                {
                    return false;
                }

                return (revision == 0x0100 || revision == 0x0200) && certificateType == WinCertTypePkcsSignedData;
            }
        }

        private static bool HasControlChar(string text)
        {
            foreach (char c in text)
            {
                if (char.IsControl(c))
                {
                    return true;
                }
            }

            return false;
        }

        private static bool IsWindows()
        {
            return Environment.OSVersion.Platform == PlatformID.Win32NT;
        }
    }
}
