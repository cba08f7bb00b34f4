using System.Text;
using Serilog;

namespace QuameDor
{
    /// <summary>
    /// Reads the target of a shortcut (.lnk, Shell Link Binary File format) to decide whether it
    /// is worth forwarding.
    /// </summary>
    internal static class ShellLink
    {
        private static readonly string _moduleName = "ShellLink";

        private const int HeaderSize = 0x4C;
        private static readonly Guid LinkClsid = new Guid("00021401-0000-0000-C000-000000000046");

        private const uint HasLinkTargetIDList = 0x01;
        private const uint HasLinkInfo = 0x02;
        private const uint HasName = 0x04;
        private const uint HasRelativePath = 0x08;
        private const uint IsUnicode = 0x80;

        // Targets that run code when the shortcut is opened.
        private static readonly HashSet<string> ExecutableExtensions = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            ".exe", ".com", ".scr", ".pif", ".bat", ".cmd", ".ps1", ".vbs", ".vbe", ".js", ".jse",
            ".wsf", ".wsh", ".hta", ".msi", ".dll", ".cpl", ".jar",
        };

        /// <summary>
        /// A shortcut is interesting when its target (local path or relative path) is an
        /// executable or script, or when it is not a readable shell link at all.
        /// </summary>
        public static bool IsInterestingLNK(string fileName)
        {
            try
            {
                using var reader = new BinaryReader(new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete));

                if (reader.ReadUInt32() != HeaderSize || new Guid(reader.ReadBytes(16)) != LinkClsid)
                {
                    Log.Logger.Debug($"{_moduleName}: Not a shell link: {fileName}");
                    return true;
                }
                uint linkFlags = reader.ReadUInt32();
                reader.BaseStream.Position = HeaderSize;

                if ((linkFlags & HasLinkTargetIDList) != 0)
                {
                    ushort idListSize = reader.ReadUInt16();
                    reader.BaseStream.Position += idListSize;
                }

                var targets = new List<string>();
                if ((linkFlags & HasLinkInfo) != 0)
                {
                    targets.Add(ReadLinkInfoPath(reader));
                }

                // StringData: NAME_STRING comes before RELATIVE_PATH.
                bool unicode = (linkFlags & IsUnicode) != 0;
                if ((linkFlags & HasName) != 0)
                {
                    ReadStringData(reader, unicode);
                }
                if ((linkFlags & HasRelativePath) != 0)
                {
                    targets.Add(ReadStringData(reader, unicode));
                }

                foreach (string target in targets)
                {
                    if (ExecutableExtensions.Contains(GetWindowsExtension(target)))
                    {
                        Log.Logger.Verbose($"{_moduleName}: {fileName} points to {target}");
                        return true;
                    }
                }
                return false;
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException || e is ArgumentException)
            {
                // EndOfStreamException is an IOException: a truncated link is forwarded.
                Log.Logger.Debug($"{_moduleName}: Cannot read shell link {fileName}: {e.Message}");
                return true;
            }
        }

        /// <summary>
        /// LinkInfo: the local base path followed by the common path suffix (ANSI, or Unicode
        /// when the header carries the Unicode offsets). Leaves the reader after the structure.
        /// </summary>
        private static string ReadLinkInfoPath(BinaryReader reader)
        {
            long start = reader.BaseStream.Position;
            uint size = reader.ReadUInt32();
            uint headerSize = reader.ReadUInt32();
            uint flags = reader.ReadUInt32();
            reader.ReadUInt32(); // VolumeIDOffset
            uint localBasePathOffset = reader.ReadUInt32();
            reader.ReadUInt32(); // CommonNetworkRelativeLinkOffset
            uint commonPathSuffixOffset = reader.ReadUInt32();
            bool unicode = headerSize >= 0x24;
            if (unicode)
            {
                localBasePathOffset = reader.ReadUInt32();
                commonPathSuffixOffset = reader.ReadUInt32();
            }

            if (start + size > reader.BaseStream.Length)
            {
                throw new EndOfStreamException("LinkInfo runs past the end of the file");
            }
            byte[] linkInfo = new byte[size];
            reader.BaseStream.Position = start;
            reader.BaseStream.ReadExactly(linkInfo);

            string basePath = (flags & 0x01) != 0 ? ReadNullTerminated(linkInfo, localBasePathOffset, unicode) : "";
            return basePath + ReadNullTerminated(linkInfo, commonPathSuffixOffset, unicode);
        }

        private static string ReadNullTerminated(byte[] data, uint offset, bool unicode)
        {
            if (offset == 0 || offset >= data.Length)
            {
                return "";
            }
            int end = (int)offset;
            if (unicode)
            {
                while (end + 1 < data.Length && (data[end] != 0 || data[end + 1] != 0)) end += 2;
                return Encoding.Unicode.GetString(data, (int)offset, end - (int)offset);
            }
            while (end < data.Length && data[end] != 0) end++;
            return Encoding.Latin1.GetString(data, (int)offset, end - (int)offset);
        }

        private static string ReadStringData(BinaryReader reader, bool unicode)
        {
            ushort count = reader.ReadUInt16();
            return unicode
                ? Encoding.Unicode.GetString(reader.ReadBytes(count * 2))
                : Encoding.Latin1.GetString(reader.ReadBytes(count));
        }

        // Link paths use Windows separators whatever system reads them.
        private static string GetWindowsExtension(string path)
        {
            string name = path.Substring(path.LastIndexOfAny(new[] { '\\', '/' }) + 1);
            return Path.GetExtension(name);
        }
    }
}
