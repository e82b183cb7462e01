/*
 * Tests the byte-size formatter, the code-signing CA install, the install-channel registry value
 * and log zipping. Each test calls the real utility classes against the real machine: the current
 * user's CA certificate store, the registry and temporary files. The certificate test first
 * removes any matching certificate, so installing twice can be checked for exactly one copy. The
 * zip test keeps a log file open for writing while the folder is packed, and packs over an
 * existing zip file.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using BelsaRen.Utils;
using Xunit;

namespace BelsaRen.Tests
{
    public class InstallTests
    {
        /// <summary>
        /// Each step of 1024 moves up one unit. 1023 stays in bytes, and 1536/1024 gives 1.5 KB.
        /// 2.125 MB rounds to two decimals, giving 2.13 MB. GB is the largest unit, so 2048 GB does
        /// not roll over.
        /// </summary>
        [Theory]
        [InlineData(1023, "1023 B")]
        [InlineData(1024, "1 KB")]
        [InlineData(1536, "1.5 KB")]
        [InlineData(1024 * 1024 * 2.125, "2.13 MB")]
        [InlineData(1024d * 1024 * 1024, "1 GB")]
        [InlineData(1024d * 1024 * 1024 * 2048, "2048 GB")]
        public void ToShortFormatSizeSwitchesUnitsEvery1024(double bytes, string expected)
        {
            Assert.Equal(expected, bytes.ToShortFormatSize());
        }

        [Fact]
        public void CodeSigningCAIsAddedOnce()
        {
            var thumbprint = CertUtils.LoadCodeSigningCA().Thumbprint;
            var store = new X509Store(StoreName.CertificateAuthority, StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadWrite);
            try
            {
                // Clearing earlier copies first means the single-copy assertion checks this run's
                // installs rather than what the store already held.
                foreach (var old in store.Certificates.Find(X509FindType.FindByThumbprint, thumbprint, false))
                {
                    store.Remove(old);
                }

                CertUtils.CheckAndInstallCodeSigningCA();
                CertUtils.CheckAndInstallCodeSigningCA();

                // A second store handle reads the store's contents after the two install calls.
                var reopened = new X509Store(StoreName.CertificateAuthority, StoreLocation.CurrentUser);
                reopened.Open(OpenFlags.ReadOnly);
                // Exactly one certificate with this thumbprint means the second install call did
                // not add a duplicate.
                Assert.Single(reopened.Certificates.Cast<X509Certificate2>(), c => c.Thumbprint == thumbprint);
                reopened.Close();
            }
            finally
            {
                store.Close();
            }
        }

        [Fact]
        public void InstallChannelReadsBackFromTheProductKey()
        {
            RegistryUtils.SetInstallChannel("web");

            Assert.Equal("web", RegistryUtils.GetValue("InstallChannel"));
        }

        [Fact]
        public void ZipPacksAFolderWhoseLogIsStillOpen()
        {
            // A GUID parent directory keeps each run apart, while the folder itself is still named
            // Logs for the entry-name check.
            var logsDir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString(), "Logs");
            Directory.CreateDirectory(Path.Combine(logsDir, "old"));
            File.WriteAllText(Path.Combine(logsDir, "old", "previous.log"), "previous");
            var zipFile = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".zip");
            // The zip path already exists, so the test covers packing over an existing file.
            File.WriteAllText(zipFile, "an older file that the save dialog replaces");

            // FileShare.Read lets other readers open the file while this stream keeps writing,
            // like a live installer log.
            using (var log = new FileStream(Path.Combine(logsDir, "installer.log"), FileMode.Create, FileAccess.Write, FileShare.Read))
            {
                var line = System.Text.Encoding.UTF8.GetBytes("still writing");
                log.Write(line, 0, line.Length);
                // Flushing puts the bytes on disk, so the archive can hold the text before the
                // stream closes.
                log.Flush();

                SevenZipUtils.Zip(logsDir, zipFile, true);
            }

            using (var archive = ZipFile.OpenRead(zipFile))
            {
                // Ordinal sorting makes the check independent of entry order in the archive. The
                // expected names keep the Logs folder as the root and include the subfolder.
                Assert.Equal(new[] { "Logs/installer.log", "Logs/old/previous.log" },
                    archive.Entries.Select(e => e.FullName).OrderBy(n => n, StringComparer.Ordinal));
                using (var reader = new StreamReader(archive.GetEntry("Logs/installer.log").Open()))
                {
                    Assert.Equal("still writing", reader.ReadToEnd());
                }
            }
        }
    }
}
