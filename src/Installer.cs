/*
 * Finds Xbox 360 packages by their first four bytes, decides which may go into the game's save
 * folder, and unpacks the accepted ones into a tree keyed by owner XUID, game title id and content
 * type. FindPackages supplies paths, and a StfsPackage opened on each path feeds Rejection,
 * IsInstalled and Install. PackageFolder and HeaderFile build the two locations that IsInstalled
 * checks and Install writes. Install reads every file before writing any, and writes the header
 * last, so a first install that fails midway leaves no header and is not reported as installed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Cymebex.XContent
{
    internal static class Installer
    {
        // 2010 FIFA World Cup, Xbox 360
        public const uint GameTitleId = 0x454108E4;
        // DLC is written with the shared XUID 0...
        public const ulong SharedXuid = 0;
        // ...everything else under the default profile.
        public const ulong DefaultProfileXuid = 12771850921608919742UL;

        /// <summary>
        /// The current user's Documents folder plus the game's folder name; MainForm starts the
        /// save-folder box with it.
        /// </summary>
        public static string DefaultRoot
        {
            get
            {
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal),
                    "FIFA World Cup 2010");
            }
        }

        /// <summary>A file or a directory; directories are searched recursively.</summary>
        public static List<string> FindPackages(string path)
        {
            var found = new List<string>();
            // A single file is checked on its own, giving a list of zero or one paths.
            if (File.Exists(path))
            {
                if (HasPackageMagic(path))
                    found.Add(path);
                return found;
            }
            // A path that is neither an existing file nor an existing directory gives an empty
            // list, not an error.
            if (!Directory.Exists(path))
                return found;
            var files = new List<string>(Directory.GetFiles(path, "*", SearchOption.AllDirectories));
            // Sorting ignores case, so the list keeps a stable order whatever order the directory
            // search returns.
            files.Sort(StringComparer.OrdinalIgnoreCase);
            foreach (var f in files)
                if (HasPackageMagic(f))
                    found.Add(f);
            return found;
        }

        /// <summary>
        /// A file shorter than four bytes, or one that fails with an I/O or access error, counts as
        /// no package instead of stopping the search; other exception types still propagate.
        /// </summary>
        private static bool HasPackageMagic(string path)
        {
            try
            {
                using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    byte[] b = new byte[4];
                    if (fs.Read(b, 0, 4) != 4)
                        return false;
                    string m = Encoding.ASCII.GetString(b);
                    return m == "CON " || m == "LIVE" || m == "PIRS";
                }
            }
            catch (IOException)
            {
                return false;
            }
            catch (UnauthorizedAccessException)
            {
                return false;
            }
        }

        /// <summary>Non-null if the package must not be copied into the save folder.</summary>
        public static string Rejection(StfsPackage p)
        {
            // Keep packages of other titles out of the game's save folder.
            if (p.TitleId != 0 && p.TitleId != GameTitleId)
                return string.Format("for another game ({0:X8})", p.TitleId);
            // A title id of zero passes the title check above, so such a package is accepted here
            // if it is DLC or a save; any other content type is refused.
            if (!p.IsDlc && !p.IsSave)
                return string.Format("unsupported content type {0:X8}", p.ContentType);
            return null;
        }

        // DLC is shared by every profile; everything else goes to the profile's folder.
        public static ulong XuidFor(StfsPackage p, ulong profileXuid) { return p.IsDlc ? SharedXuid : profileXuid; }

        /// <summary>
        /// Builds root\XUID\title\content type\file name, with ids in upper-case hex. Example: a
        /// DLC file named kits under root R gives R\0000000000000000\454108E4\00000002\kits,
        /// because XuidFor returns 0 for DLC.
        /// </summary>
        public static string PackageFolder(string root, StfsPackage p, ulong profileXuid)
        {
            return Path.Combine(root, string.Format("{0:X16}", XuidFor(p, profileXuid)), string.Format("{0:X8}", GameTitleId),
                string.Format("{0:X8}", p.ContentType), Path.GetFileName(p.Path));
        }

        /// <summary>Where the game looks for the package's title (Headers folder).</summary>
        public static string HeaderFile(string root, StfsPackage p, ulong profileXuid)
        {
            // Uses the same XUID and title folders as PackageFolder, then Headers\content
            // type\file name with .header appended, so both paths follow XuidFor together.
            return Path.Combine(root, string.Format("{0:X16}", XuidFor(p, profileXuid)), string.Format("{0:X8}", GameTitleId),
                "Headers", string.Format("{0:X8}", p.ContentType), Path.GetFileName(p.Path) + ".header");
        }

        public static bool IsInstalled(string root, StfsPackage p, ulong profileXuid)
        {
            // Both must exist: a folder left without its header reads as not installed.
            return Directory.Exists(PackageFolder(root, p, profileXuid)) && File.Exists(HeaderFile(root, p, profileXuid));
        }

        /// <summary>Unpacks a package and writes its header file. Returns the number of files written.</summary>
        public static int Install(string root, StfsPackage p, ulong profileXuid)
        {
            var entries = p.Entries();

            // Read everything first: a corrupt package must not leave a folder without its
            // header file behind.
            var files = new List<KeyValuePair<string, byte[]>>();
            for (int i = 0; i < entries.Count; i++)
            {
                // Only file entries are collected, so the returned count leaves out folders.
                if (entries[i].IsDirectory)
                    continue;
                string rel = p.RelativePath(entries, i);
                // Throws before anything has been written.
                if (rel.Contains("..") || Path.IsPathRooted(rel))
                    throw new InvalidDataException("unsafe path in package: " + rel);
                files.Add(new KeyValuePair<string, byte[]>(rel, p.ReadFile(entries[i])));
            }

            string folder = PackageFolder(root, p, profileXuid);
            foreach (var kv in files)
            {
                string dest = Path.Combine(folder, kv.Key);
                Directory.CreateDirectory(Path.GetDirectoryName(dest));
                // Files from an earlier install are overwritten one by one; files no longer in the
                // package are not removed.
                File.WriteAllBytes(dest, kv.Value);
            }

            string header = HeaderFile(root, p, profileXuid);
            Directory.CreateDirectory(Path.GetDirectoryName(header));
            File.WriteAllBytes(header, BuildHeader(p, profileXuid));
            return files.Count;
        }

        /// <summary>Header file: 328 bytes (0x148), 332 for DLC.</summary>
        private static byte[] BuildHeader(StfsPackage p, ulong profileXuid)
        {
            // Bytes not set below stay zero, and those zeros also end the two text fields.
            byte[] h = new byte[p.IsDlc ? 0x14C : 0x148];
            // version 1
            PutBE32(h, 0x00, 0x00000001);
            PutBE32(h, 0x04, p.ContentType);
            string name = string.IsNullOrEmpty(p.DisplayName) ? Path.GetFileName(p.Path) : p.DisplayName;
            // UTF-16 big-endian, capped at 0xFE bytes (127 characters) inside the 0x100-byte field
            // starting at 0x08, so at least two zero bytes follow it.
            byte[] nm = Encoding.BigEndianUnicode.GetBytes(name);
            Array.Copy(nm, 0, h, 0x08, Math.Min(nm.Length, 0xFE));
            byte[] file = Encoding.GetEncoding(28591).GetBytes(Path.GetFileName(p.Path));
            // Capped at 0x2A (42) bytes from 0x108, which leaves 0x132 to 0x137 zero before the
            // XUID.
            Array.Copy(file, 0, h, 0x108, Math.Min(file.Length, 0x2A));
            // owner XUID, then the title id
            ulong xuid = XuidFor(p, profileXuid);
            // The 64-bit XUID is split into its high and low halves, each written big-endian.
            PutBE32(h, 0x138, (uint)(xuid >> 32));
            PutBE32(h, 0x13C, (uint)xuid);
            PutBE32(h, 0x140, GameTitleId);
            // Only DLC headers carry this extra field at 0x148, set to all one bits.
            if (p.IsDlc)
                PutBE32(h, 0x148, uint.MaxValue);
            return h;
        }

        /// <summary>
        /// Example: 0x12345678 becomes bytes 12 34 56 78 at b[o] to b[o+3]; the caller must leave
        /// four bytes of room.
        /// </summary>
        internal static void PutBE32(byte[] b, int o, uint v)
        {
            b[o] = (byte)(v >> 24);
            b[o + 1] = (byte)(v >> 16);
            b[o + 2] = (byte)(v >> 8);
            b[o + 3] = (byte)v;
        }

        /// <summary>
        /// A save whose file name starts with Squads, in any case, is labelled as squads.
        /// InstallChecked counts squad installs from this text.
        /// </summary>
        public static string KindLabel(StfsPackage p)
        {
            if (p.IsDlc)
                return "DLC";
            if (p.IsSave)
            {
                string fn = Path.GetFileName(p.Path);
                return fn.StartsWith("Squads", StringComparison.OrdinalIgnoreCase) ? "Squads (save)" : "Save";
            }
            return string.Format("{0:X8}", p.ContentType);
        }
    }
}
