/*
 * Checks two file-selection rules: a shell link is interesting only when its local target path is
 * an executable, and the antivirus test file is interesting only up to its maximum size. The link
 * test builds minimal link bytes in a temporary file.
 */
using System.Text;
using Xunit;
using QuameDor;

namespace Test
{
    public class FileTypeTests
    {
        // A minimal shell link: header with HasLinkInfo, then a LinkInfo with a local base path.
        private static byte[] BuildLink(string localBasePath)
        {
            var ms = new MemoryStream();
            var w = new BinaryWriter(ms);
            // BinaryWriter writes ints as four little-endian bytes; 0x4C is the header size.
            w.Write(0x4C);
            w.Write(new Guid("00021401-0000-0000-C000-000000000046").ToByteArray());
            w.Write(0x02); // HasLinkInfo
            // Header size, GUID and flags come to 24 bytes, so this pads the header to 0x4C bytes.
            w.Write(new byte[0x4C - 24]);
            byte[] path = Encoding.ASCII.GetBytes(localBasePath + "\0");
            // Counts the 0x1C-byte LinkInfo header, the path with its NUL and the one-byte empty
            // suffix.
            w.Write(0x1C + path.Length + 1); // LinkInfoSize
            w.Write(0x1C);                   // LinkInfoHeaderSize
            w.Write(0x01);                   // VolumeIDAndLocalBasePath
            w.Write(0);                      // VolumeIDOffset
            w.Write(0x1C);                   // LocalBasePathOffset
            w.Write(0);                      // CommonNetworkRelativeLinkOffset
            w.Write(0x1C + path.Length);     // CommonPathSuffixOffset (empty)
            w.Write(path);
            // The empty common path suffix that CommonPathSuffixOffset points to.
            w.Write((byte)0);
            return ms.ToArray();
        }

        [Fact]
        public void LinkIsInterestingWhenItsTargetIsExecutable()
        {
            string link = Path.GetTempFileName();
            try
            {
                File.WriteAllBytes(link, BuildLink(@"C:\Windows\System32\cmd.exe"));
                // A target ending in .exe is interesting; the .txt target below is not.
                Assert.True(ShellLink.IsInterestingLNK(link));

                File.WriteAllBytes(link, BuildLink(@"C:\Users\me\notes.txt"));
                Assert.False(ShellLink.IsInterestingLNK(link));
            }
            finally
            {
                File.Delete(link);
            }
        }

        [Fact]
        public void AntivirusTestFileIsInterestingOnlyUpToItsMaximumSize()
        {
            string file = Path.GetTempFileName();
            try
            {
                // One character more than the maximum size, so the same content is expected to be
                // rejected.
                string padded = FileSelection.EICAR.PadRight((int)FileSelection.EICAR_MAX_SIZE + 1);
                foreach (var (content, expected) in new[] { (FileSelection.EICAR, true), (padded, false) })
                {
                    File.WriteAllText(file, content);
                    using var stream = new FileStream(file, FileMode.Open, FileAccess.Read);
                    Assert.Equal(expected, HashWorker.IsInterestingFile(stream, file));
                }
            }
            finally
            {
                File.Delete(file);
            }
        }
    }
}
