using System;
using System.Collections.Generic;
using System.IO;
using Xunit;

// Console.Out and the one WinForms message loop are shared by the whole process.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Cymebex.XContent.Tests
{
    /// <summary>Test helper: temporary folders, removed after each test, and the packages put in them.</summary>
    public abstract class TempFolders : IDisposable
    {
        private readonly List<string> _folders = new List<string>();

        protected string NewFolder()
        {
            string folder = Path.Combine(Path.GetTempPath(), "InstallDLC.Tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            _folders.Add(folder);
            return folder;
        }

        public void Dispose()
        {
            foreach (string folder in _folders)
                Directory.Delete(folder, true);
        }

        protected static byte[] Bytes(int count, int seed)
        {
            byte[] b = new byte[count];
            new Random(seed).NextBytes(b);
            return b;
        }

        /// <summary>
        /// A DLC with a nested folder, a squads save in two-copy form, a package of another
        /// title, one of an unsupported type, one whose chain ends a block early, and a text file.
        /// </summary>
        protected static void WriteMixed(string folder)
        {
            var kits = new PackageWriter { DisplayName = "Classic kits" };
            int kit = kits.Folder("kit");
            kits.File("a.bin", Bytes(5000, 1), kit).File("b.bin", Bytes(100, 2));
            kits.Write(Path.Combine(folder, "kits.dlc"));
            new PackageWriter { ContentType = 1, DisplayName = "Squads", ReadOnly = false, SecondTopCopy = true }
                .File("squads.dat", Bytes(6000, 3)).Write(Path.Combine(folder, "SquadsData1"));
            new PackageWriter { TitleId = 0x4D5307E6 }.File("x", Bytes(10, 4)).Write(Path.Combine(folder, "other.dlc"));
            new PackageWriter { ContentType = 0x90000 }.File("x", Bytes(10, 5)).Write(Path.Combine(folder, "video.bin"));
            new PackageWriter { CutChains = true }.File("a.bin", Bytes(5000, 6)).Write(Path.Combine(folder, "broken.dlc"));
            File.WriteAllText(Path.Combine(folder, "readme.txt"), "Copied from my console.");
        }
    }
}
