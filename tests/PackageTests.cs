/*
 * Writes packages with PackageWriter and feeds them to StfsPackage and Installer.Install, checking
 * three cases. A large package with two copies of each table and backwards chains reads back
 * intact. A package of descriptor type 1 is refused when it is opened. A name that climbs out of
 * the package folder makes Install throw before anything is written.
 */
using System.IO;
using Xunit;

namespace Cymebex.XContent.Tests
{
    /// <summary>The reader's rules and the installer's guard, on packages written here.</summary>
    public class PackageTests : TempFolders
    {
        [Fact]
        public void TwoCopyPackageReadsBackThroughItsCurrentTables()
        {
            // 400 blocks need level-1 tables; chains run backwards across the level-0 tables, and
            // every copy not in use holds wrong links.
            string path = Path.Combine(NewFolder(), "big.dlc"), root = NewFolder();
            // Two items need one table block, so 1 + 391 + 9 = 401 blocks in all, which takes
            // three level-0 tables and a level-1 table.
            new PackageWriter { ReadOnly = false, Backwards = true }
                .File("one.bin", Bytes(390 * 4096 + 7, 9)).File("two.bin", Bytes(9 * 4096, 10)).Write(path);

            using (var p = new StfsPackage(path))
                Assert.Equal(2, Installer.Install(root, p, Installer.DefaultProfileXuid));

            string folder = Path.Combine(root, "0000000000000000", "454108E4", "00000002", "big.dlc");
            Assert.Equal(Bytes(390 * 4096 + 7, 9), File.ReadAllBytes(Path.Combine(folder, "one.bin")));
            Assert.Equal(Bytes(9 * 4096, 10), File.ReadAllBytes(Path.Combine(folder, "two.bin")));
        }

        [Fact]
        public void SvodPackageIsRefused()
        {
            string path = Path.Combine(NewFolder(), "svod");
            new PackageWriter { DescriptorType = 1 }.File("x", Bytes(10, 11)).Write(path);
            // The refusal comes from the constructor, before any install is tried.
            var e = Assert.Throws<InvalidDataException>(() => new StfsPackage(path));
            Assert.Equal("SVOD packages are not supported", e.Message);
        }

        [Fact]
        public void NameLeavingThePackageFolderWritesNothing()
        {
            string path = Path.Combine(NewFolder(), "evil.dlc"), root = NewFolder();
            var writer = new PackageWriter();
            // The second file's parent is a folder named "..".
            writer.File("fine.bin", Bytes(10, 12)).File("x", Bytes(10, 13), writer.Folder(".."));
            writer.Write(path);

            using (var p = new StfsPackage(path))
                Assert.Throws<InvalidDataException>(() => Installer.Install(root, p, Installer.DefaultProfileXuid));
            // Even fine.bin, listed first, is not written, so names are checked before any file is
            // created.
            Assert.Empty(Directory.GetFileSystemEntries(root));
        }
    }
}
