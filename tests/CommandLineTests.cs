/*
 * Runs the program's entry point with Console.Out redirected to a StringWriter, then checks the
 * exit code, the printed report and the files and headers left under a temporary root. Console.Out
 * is shared by the whole process, which is why the assembly runs these tests one at a time. Each
 * test gets its source and root folders from TempFolders, and they are deleted after the test.
 */
using System;
using System.IO;
using Xunit;

namespace Cymebex.XContent.Tests
{
    /// <summary>The silent install, through the program's own entry point.</summary>
    public class CommandLineTests : TempFolders
    {
        /// <summary>
        /// Calls Main through reflection with the whole args array as its single argument, and
        /// casts the result, so Main must return an int.
        /// </summary>
        private static int Run(StringWriter output, params string[] args)
        {
            TextWriter old = Console.Out;
            Console.SetOut(output);
            try
            {
                return (int)typeof(Installer).Assembly.EntryPoint.Invoke(null, new object[] { args });
            }
            finally
            {
                // Runs even when Main throws, so a later test never writes into this test's
                // writer.
                Console.SetOut(old);
            }
        }

        [Fact]
        public void InstallWithoutTargetPrintsUsage()
        {
            var output = new StringWriter();
            // A root without any target is a usage error and gives exit code 2.
            Assert.Equal(2, Run(output, "--install", "--root", NewFolder()));
            Assert.Contains("usage: InstallDLC.exe --install <file or folder>... [--root <dir>]", output.ToString());
        }

        [Fact]
        public void InstallsFolderAndReportsEachPackage()
        {
            string source = NewFolder(), root = NewFolder();
            WriteMixed(source);
            var output = new StringWriter();

            // Code 1 here, where two packages install and one fails.
            Assert.Equal(1, Run(output, "--install", source, "--root", root));

            string dlc = Path.Combine(root, "0000000000000000", "454108E4", "00000002", "kits.dlc");
            string save = Path.Combine(root, "B13EBABEBABEBABE", "454108E4", "00000001", "SquadsData1");
            // Lines come sorted by file name regardless of case, and readme.txt gets none. The
            // broken package holds 5000 bytes, which is two 4096-byte blocks, but its chain ends
            // after the first: 5000 - 4096 = 904 bytes missing, 1/2 blocks.
            Assert.Equal(string.Join(Environment.NewLine,
                "",
                "FAIL  broken.dlc: bad block chain for a.bin: 904 bytes missing, 1/2 blocks",
                "OK    kits.dlc [DLC] 2 files -> " + dlc,
                "SKIP  other.dlc: for another game (4D5307E6)",
                "OK    SquadsData1 [Squads (save)] 1 files -> " + save,
                "SKIP  video.bin: unsupported content type 00090000",
                "2 installed, 1 failed",
                ""), output.ToString());

            // The nested kit folder inside the package comes out as a subfolder.
            Assert.Equal(Bytes(5000, 1), File.ReadAllBytes(Path.Combine(dlc, "kit", "a.bin")));
            Assert.Equal(Bytes(100, 2), File.ReadAllBytes(Path.Combine(dlc, "b.bin")));
            Assert.Equal(Bytes(6000, 3), File.ReadAllBytes(Path.Combine(save, "squads.dat")));
            // A package that fails leaves no folder behind.
            Assert.False(Directory.Exists(Path.Combine(root, "0000000000000000", "454108E4", "00000002", "broken.dlc")));

            // Headers go under Headers/<content type>/<name>.header, beside the content folders.
            byte[] header = File.ReadAllBytes(Path.Combine(root, "0000000000000000", "454108E4", "Headers", "00000002", "kits.dlc.header"));
            Assert.Equal(0x14C, header.Length);
            // The display name is stored as big-endian UTF-16 at 0x08: 12 characters take 24
            // bytes.
            Assert.Equal("Classic kits", System.Text.Encoding.BigEndianUnicode.GetString(header, 0x08, 24));
            Assert.Equal("kits.dlc", System.Text.Encoding.ASCII.GetString(header, 0x108, 8));
            Assert.Equal(0u, StfsPackage.BE32(header, 0x138) | StfsPackage.BE32(header, 0x13C));
            Assert.Equal(Installer.GameTitleId, StfsPackage.BE32(header, 0x140));
            header = File.ReadAllBytes(Path.Combine(root, "B13EBABEBABEBABE", "454108E4", "Headers", "00000001", "SquadsData1.header"));
            Assert.Equal(0x148, header.Length);
            // The save's header is four bytes shorter, and holds the first half of its profile
            // folder name at 0x138, where the DLC holds zeros.
            Assert.Equal(0xB13EBABEu, StfsPackage.BE32(header, 0x138));
        }

        [Fact]
        public void ExitCodeTellsWhetherAnythingInstalled()
        {
            string source = NewFolder(), root = NewFolder();
            var output = new StringWriter();
            // An empty source gives code 3 and still prints the totals line.
            Assert.Equal(3, Run(output, "--install", source, "--root", root));
            Assert.EndsWith("0 installed, 0 failed" + Environment.NewLine, output.ToString());

            new PackageWriter { ContentType = 3 }.File("x", Bytes(10, 7)).Write(Path.Combine(source, "skipped"));
            // A package that is only skipped also counts as nothing installed.
            Assert.Equal(3, Run(new StringWriter(), "--install", source, "--root", root));

            string file = Path.Combine(NewFolder(), "kits.dlc");
            new PackageWriter().File("x", Bytes(10, 8)).Write(file);
            // Code 0 when every package given installs, with a single file as the target.
            Assert.Equal(0, Run(new StringWriter(), "--install", file, "--root", root));
        }
    }
}
