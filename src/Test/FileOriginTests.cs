/*
 * Checks HashWorker.ResolveFileOrigin against a file whose companion path holds hand-written
 * content; that path is the temp file path with HashWorker.ZONE_IDENTIFIER_STREAM appended. Each
 * test writes the content through CreateTestFileWithMOTW, opens the base file read-only, passes
 * the FileStream to ResolveFileOrigin, and deletes the file in a finally block. Well-formed
 * content must succeed and fill FileOrigin.Web. A missing stream, malformed text or oversized
 * content must return false with a null origin.
 */
using System.IO;
using System.Text.Json;
using Serilog;
using Xunit;
using QuameDor.ApiModels;
using QuameDor;

namespace Test {
    public class FileOriginTests {
        /// <summary>
        /// Path.GetTempFileName creates an empty file and returns its path. The content is written
        /// only to the suffixed path, and the base path is returned, so the caller must delete it.
        /// </summary>
        private string CreateTestFileWithMOTW(string motwContent) {

            var testFilePath = Path.GetTempFileName();
            var testFilePathMOTW = testFilePath + HashWorker.ZONE_IDENTIFIER_STREAM;

            File.WriteAllText(testFilePathMOTW, motwContent);

            return testFilePath;
        }

        [Theory]
        // Sanity tests - metadata is present
        [InlineData("[ZoneTransfer]\r\nZoneId=3\r\nReferrerUrl=https://example.com/a/b/c/d/e\r\nHostUrl=http://test.com/f/g/h/i/j", true, true, true)]
        [InlineData("[ZoneTransfer]\r\nZoneId=3\r\nReferrerUrl=https://example.com/a/b/c/d/e\r\nHostUrl=http://test.com/f/g/h/i/j\r\n", true, true, true)]
        [InlineData("[ZoneTransfer]\nZoneId=3\nReferrerUrl=https://example.com/a/b/c/d/e\nHostUrl=http://test.com/f/g/h/i/j", true, true, true)]
        [InlineData("[ZoneTransfer]\nZoneId=3\nReferrerUrl=https://example.com/a/b/c/d/e\nHostUrl=http://test.com/f/g/h/i/j\n", true, true, true)]
        //Sanity tests - metadata is missing
        [InlineData("[ZoneTransfer]\nReferrerUrl=https://example.com/a/b/c/d/e\nHostUrl=http://test.com/f/g/h/i/j\n", false, true, true)]
        [InlineData("[ZoneTransfer]\nZoneId=3\nHostUrl=http://test.com/f/g/h/i/j\n", true, false, true)]
        [InlineData("[ZoneTransfer]\nZoneId=3\nReferrerUrl=https://example.com/a/b/c/d/e\n", true, true, false)]
        public void TestResolveFileOriginSanity(string motwContent, bool zoneIdPresent, bool refererPresent, bool hostPresent) {
            var testFilePath = CreateTestFileWithMOTW(motwContent);

            try {
                // The using block sits inside the try, so the stream is closed before the finally
                // block deletes the file; on Windows a file opened without FileShare.Delete cannot
                // be deleted while open.
                using (var fs = new FileStream(testFilePath, FileMode.Open, FileAccess.Read, FileShare.Read)) {

                    FileOrigin outFileOrigin;
                    bool success = HashWorker.ResolveFileOrigin(fs, out outFileOrigin);

                    Assert.True(success);

                    Assert.NotNull(outFileOrigin);
                    // A missing ZoneId reads as 0 and a missing URL as null, yet the call still
                    // succeeds; only the absent keys fall back to these defaults.
                    Assert.Equal(zoneIdPresent ? 3u : 0u, outFileOrigin.Web.ZoneId);
                    Assert.Equal(refererPresent ? "https://example.com" : null, outFileOrigin.Web.ReferrerUrl);
                    Assert.Equal(hostPresent ? "http://test.com" : null, outFileOrigin.Web.HostUrl);
                }
            } finally {
                File.Delete(testFilePath);
            }
        }

        [Fact]
        public void TestResolveFileMissingMotw() {
            // Nothing is written to the stream path here, and ResolveFileOrigin must report this
            // with false and a null origin rather than throw.
            var testFilePath = Path.GetTempFileName();

            try {
                using (var fs = new FileStream(testFilePath, FileMode.Open, FileAccess.Read, FileShare.Read)) {

                    FileOrigin outFileOrigin;
                    bool success = HashWorker.ResolveFileOrigin(fs, out outFileOrigin);

                    Assert.False(success);
                    Assert.Null(outFileOrigin);
                }
            } finally {
                File.Delete(testFilePath);
            }
        }

        /// <summary>
        /// Each case has a stream but bad content: empty text, text with no section or keys, a
        /// wrong section header, a non-numeric ZoneId, or a URL that does not parse. All must fail
        /// the same way as a missing stream.
        /// </summary>
        [Theory]
        // No contents at all
        [InlineData("")]
        // Bad contents (not ini-style format)
        [InlineData("abcdfeghijklmnopqrstuvwxyz")]
        // Malformed or missing ZoneTransfer section
        [InlineData("[BadZoneTransfer]\r\nZoneId=3\r\nReferrerUrl=https://example.com/a/b/c/d/e\r\nHostUrl=http://test.com/f/g/h/i/j")]
        // Malformed ZoneId
        [InlineData("[ZoneTransfer]\r\nZoneId=INVALID\r\nReferrerUrl=https://example.com/a/b/c/d/e\r\nHostUrl=http://test.com/f/g/h/i/j")]
        // Poorly formatted ReferrerUrl or HostUrl
        [InlineData("[ZoneTransfer]\r\nZoneId=3\r\nReferrerUrl=INVALID\r\nHostUrl=http://test.com/f/g/h/i/j")]
        [InlineData("[ZoneTransfer]\r\nZoneId=3\r\nReferrerUrl=https://example.com/a/b/c/d/e\r\nHostUrl=INVALID")]

        public void TestResolveFileCorruptMotw(string motwContent) {

            var testFilePath = CreateTestFileWithMOTW(motwContent);

            try {
                using (var fs = new FileStream(testFilePath, FileMode.Open, FileAccess.Read, FileShare.Read)) {

                    FileOrigin outFileOrigin;
                    bool success = HashWorker.ResolveFileOrigin(fs, out outFileOrigin);

                    Assert.False(success);
                    Assert.Null(outFileOrigin);
                }
            } finally {
                File.Delete(testFilePath);
            }
        }

        [Fact]
        public void TestResolveFileTooBig() {

            // The header alone matches the first sanity case and would parse, so the failure can
            // only come from the size: 1 * 1024 * 1024 = 1,048,576 padding characters follow it.
            var validStrInit = "[ZoneTransfer]\r\nZoneId=3\r\nReferrerUrl=https://example.com/a/b/c/d/e\r\nHostUrl=http://test.com/f/g/h/i/j\r\n";
            string strPadding = new string('A', 1 * 1024 * 1024);

            var motwContent = validStrInit + strPadding;

            var testFilePath = CreateTestFileWithMOTW(motwContent);

            try {
                using (var fs = new FileStream(testFilePath, FileMode.Open, FileAccess.Read, FileShare.Read)) {

                    FileOrigin outFileOrigin;
                    bool success = HashWorker.ResolveFileOrigin(fs, out outFileOrigin);

                    // Oversized content is rejected outright rather than parsed from its valid
                    // start.
                    Assert.False(success);
                    Assert.Null(outFileOrigin);
                }
            } finally {
                File.Delete(testFilePath);
            }
        }
    }
}
