/*
 * Tests Softpaq, which finds a cabinet placed after a PE image and extracts it, and CabFile, which
 * reads cabinets from a stream. Cabinet builds real cabinets by running gcab on files written to a
 * scratch folder, either stored or MSZIP-compressed. The Softpaq helper appends such a cabinet
 * after this test assembly, padded to its image size. The tests extract into folders under _dir
 * and compare contents, names, times and error codes, and Dispose removes _dir.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using IXVEVO.Client.Update;
using Xunit;

namespace IXVEVO.Tests
{
    public class SoftpaqTests : IDisposable
    {
        /// <summary>
        /// The seconds are even because cabinet entries store MS-DOS times with two-second
        /// resolution, so the stamp survives the round trip checked by the callback test.
        /// </summary>
        static readonly DateTime Stamp = new DateTime(2021, 3, 4, 5, 6, 8);
        // Stored names (as gcab writes them) and contents; big.bin spans several cabinet data blocks.
        static readonly Dictionary<string, byte[]> Files = new Dictionary<string, byte[]>
        {
            { "a.txt", Encoding.ASCII.GetBytes("hello") },
            { "big.bin", Encoding.ASCII.GetBytes(string.Join(",", Enumerable.Range(0, 20000))) },
            { "sub\\c.txt", Encoding.ASCII.GetBytes("in a subfolder") },
        };

        /// <summary>
        /// Each test instance gets its own scratch folder, so parallel classes never share paths.
        /// </summary>
        readonly string _dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "softpaq-" + Guid.NewGuid())).FullName;

        public void Dispose() { Directory.Delete(_dir, true); }

        byte[] Cabinet(bool mszip, IDictionary<string, byte[]> files)
        {
            // Each cabinet gets a source folder of its own, so its file list is exactly the given
            // dictionary.
            var src = Directory.CreateDirectory(Path.Combine(_dir, "src-" + Guid.NewGuid())).FullName;
            foreach (var f in files)
            {
                // Backslash names become slash paths for the file system and for gcab, which
                // stores them with backslashes again.
                var path = Path.Combine(src, f.Key.Replace('\\', '/'));
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllBytes(path, f.Value);
                File.SetLastWriteTimeUtc(path, Stamp);
            }
            var names = string.Join(" ", files.Keys.Select(k => k.Replace('\\', '/')));
            // The -z option selects MSZIP compression, and -c creates out.cab from the listed
            // names. Running in src keeps the stored names relative.
            var gcab = Process.Start(new ProcessStartInfo("gcab", (mszip ? "-z " : "") + "-c out.cab " + names) { WorkingDirectory = src, UseShellExecute = false });
            gcab.WaitForExit();
            Assert.Equal(0, gcab.ExitCode);
            return File.ReadAllBytes(Path.Combine(src, "out.cab"));
        }

        // A PE (this test assembly) padded to its SizeOfImage, the cabinet (if any) after it: inside
        // the window Softpaq scans.
        string Softpaq(string name, byte[] cab)
        {
            var pe = File.ReadAllBytes(typeof(SoftpaqTests).Assembly.Location);
            // The dword at offset 60 holds the file offset of the PE signature, and 80 bytes past
            // it lies SizeOfImage. The cabinet starts at whichever is larger, the file length or
            // that size.
            var end = Math.Max(pe.Length, (int)BitConverter.ToUInt32(pe, BitConverter.ToInt32(pe, 60) + 80));
            var path = Path.Combine(_dir, name);
            // A null cabinet yields only the padded PE, and any gap before the cabinet stays zero.
            var bytes = new byte[end + (cab ?? new byte[0]).Length];
            pe.CopyTo(bytes, 0);
            cab?.CopyTo(bytes, end);
            File.WriteAllBytes(path, bytes);
            return path;
        }

        [Fact]
        public void IsValidFilenameWantsSpAndFiveOrSixDigits()
        {
            // The check ignores case, as the upper-case name shows, and four digits or a name
            // without sp fail.
            Assert.True(new Softpaq("sp12345.exe").IsValidFilename);
            Assert.True(new Softpaq("SP123456.EXE").IsValidFilename);
            Assert.False(new Softpaq("sp1234.exe").IsValidFilename);
            Assert.False(new Softpaq("setup.exe").IsValidFilename);
        }

        [Theory, InlineData(true), InlineData(false)]
        public void ExtractWritesEveryFileOfTheEmbeddedCabinet(bool mszip)
        {
            // The theory runs once with a stored cabinet and once with an MSZIP cabinet.
            var softpaq = new Softpaq(Softpaq("sp12345.exe", Cabinet(mszip, Files)));
            var dest = Path.Combine(_dir, "sp12345");

            Assert.True(softpaq.Extract(dest));
            foreach (var f in Files)
            {
                Assert.Equal(f.Value, File.ReadAllBytes(Path.Combine(dest, f.Key.Replace('\\', '/'))));
            }
            // IsExtracted and InstallCmdExists both look inside the extracted folder: "sub" is a
            // folder made by the extraction, a.txt is a file there, and install.cmd is absent.
            Assert.True(softpaq.IsExtracted("sub"));
            Assert.True(softpaq.InstallCmdExists("a.txt"));
            Assert.False(softpaq.InstallCmdExists("install.cmd"));
        }

        [Fact]
        public void ExtractFilesHandsEachEntryToTheCallback()
        {
            // A 1000-byte prefix, with its length passed to CabFile, checks that the cabinet is
            // read from an offset within the stream.
            var prefix = new byte[1000];
            var cab = Cabinet(true, Files);
            var seen = new Dictionary<string, byte[]>();
            using (var stream = new MemoryStream(prefix.Concat(cab).ToArray()))
            using (var cabFile = new CabFile(stream, prefix.Length))
            {
                Assert.True(cabFile.ExtractFiles(e =>
                {
                    Assert.Equal(Stamp, e.LastWriteTime);
                    // Size is the entry's declared length, and it must match the bytes handed
                    // over.
                    Assert.Equal(e.Size, e.Data.Length);
                    seen.Add(e.Name, e.Data.ToArray());
                }));
                Assert.Equal(0, cabFile.ErrInfo.fError);
            }
            // The names come back with backslashes, as stored, and each content matches byte for
            // byte.
            Assert.Equal(Files, seen);
        }

        [Fact]
        public void ExtractIsFalseForWhatIsNotASoftpaq()
        {
            var cab = Cabinet(false, Files);
            File.WriteAllText(Path.Combine(_dir, "sp11111.exe"), new string('x', 300));
            // Three failures: a valid name holding plain text, a PE with no cabinet, and a real
            // cabinet under a name that is not valid.
            var paths = new[] { Path.Combine(_dir, "sp11111.exe"), Softpaq("sp22222.exe", null), Softpaq("setup.exe", cab) };
            foreach (var path in paths)
            {
                var dest = Path.Combine(_dir, "out");
                Assert.False(new Softpaq(path).Extract(dest));
                // A refused file must not leave an empty destination folder behind.
                Assert.False(Directory.Exists(dest));
            }
        }

        [Fact]
        public void ExtractFilesRefusesANameOutsideTheFolder()
        {
            var cab = Cabinet(false, new Dictionary<string, byte[]> { { "ab\\evil.txt", Files["a.txt"] } });
            var at = Encoding.ASCII.GetString(cab).IndexOf("ab\\evil.txt", StringComparison.Ordinal);
            // "ab\" is overwritten in place by "../", which has the same length, so no offsets in
            // the cabinet move and the stored name becomes "../evil.txt".
            Encoding.ASCII.GetBytes("../").CopyTo(cab, at);
            using (var cabFile = new CabFile(new MemoryStream(cab)))
            {
                Assert.False(cabFile.ExtractFiles(Path.Combine(_dir, "out")));
                // The entry is refused as a target-file error before anything is written.
                Assert.Equal((int)CabFile.FDIERROR.TARGET_FILE, cabFile.ErrInfo.erfOper);
            }
            // The escaped name would resolve to _dir itself, one level above out.
            Assert.False(File.Exists(Path.Combine(_dir, "evil.txt")));
        }

        [Fact]
        public void ErrInfoTellsWhatIsNotACabinet()
        {
            // 300 'x' bytes give NOT_A_CABINET with a nonzero fError.
            using (var cabFile = new CabFile(new MemoryStream(Encoding.ASCII.GetBytes(new string('x', 300)))))
            {
                Assert.False(cabFile.ExtractFiles(Path.Combine(_dir, "out")));
                Assert.Equal((int)CabFile.FDIERROR.NOT_A_CABINET, cabFile.ErrInfo.erfOper);
                Assert.NotEqual(0, cabFile.ErrInfo.fError);
            }
        }
    }
}
