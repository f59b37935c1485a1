/*
 * Reads the header of an Xbox 360 package and walks its file table and block chains, giving
 * Installer the list of entries and the bytes of each file. StfsPackage opens the file in its
 * constructor, keeps it open until Dispose, and parses the header fields from the first bytes.
 * BlockOffset maps a data block number to its file position past the hash tables placed among the
 * data. NextBlock reads a block's hash record to find the block after it. Entries follows the
 * file-table chain, RelativePath joins names along parent links, and ReadFile follows a file's
 * chain into one byte array.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Cymebex.XContent
{
    // Reads Xbox 360 LIVE / CON / PIRS packages (STFS volumes) and unpacks their files.
    internal sealed class StfsEntry
    {
        public string Name;
        public bool IsDirectory;
        /// <summary>
        /// ReadFile requires the chain to use exactly this many blocks.
        /// </summary>
        public int AllocatedBlocks;
        /// <summary>
        /// First data block of the file; the rest are found with NextBlock.
        /// </summary>
        public int StartBlock;
        /// <summary>
        /// Slot index into the list Entries returns, counted across all file-table blocks.
        /// </summary>
        public int Parent;          // 0xFFFF = root
        /// <summary>
        /// ReadFile allocates exactly this many bytes.
        /// </summary>
        public long Length;
    }

    internal sealed class StfsPackage : IDisposable
    {
        /// <summary>
        /// Every data block and hash block is 4096 bytes.
        /// </summary>
        private const int Block = 0x1000;
        private const int L0 = 0xAA;          // data blocks per level-0 hash table
        private const int L1 = 0x70E4;        // data blocks per level-1 hash table
        /// <summary>
        /// A hash record whose low 24 bits hold this value marks the last block of a chain.
        /// </summary>
        private const int EndOfChain = 0xFFFFFF;

        private readonly FileStream _file;
        /// <summary>
        /// Hash tables already read, keyed by absolute file offset and kept for the package's
        /// lifetime.
        /// </summary>
        private readonly Dictionary<long, byte[]> _tables = new Dictionary<long, byte[]>();
        private readonly int _blocksPerHashTable;   // 1 (female) or 2 (male)
        /// <summary>
        /// Block distance between consecutive level-0 tables and between level-1 tables, counting
        /// the hash blocks placed among the data; with one block per table they are 171 and 29071.
        /// </summary>
        private readonly int _step0, _step1;
        private readonly long _base;                 // offset of data block 0
        private readonly bool _readOnly, _rootActive;
        private readonly int _fileTableCount, _fileTableBlock;
        private readonly long _totalBlocks;

        public readonly string Path;
        public readonly string Magic;
        public readonly uint ContentType;
        public readonly uint TitleId;
        public readonly string DisplayName;

        public StfsPackage(string path)
        {
            Path = path;
            _file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);

            // A package refused here has no owner to dispose it, so its handle is closed before
            // the exception leaves.
            try
            {
                // Every header field read below lies within the first 0x1700 bytes, the minimum
                // accepted.
                byte[] head = new byte[0x971A];
                int got = ReadFully(_file, 0, head, head.Length);
                if (got < 0x1700)
                    throw new InvalidDataException("file too small to be a package");

                Magic = Encoding.ASCII.GetString(head, 0, 4);
                if (Magic != "CON " && Magic != "LIVE" && Magic != "PIRS")
                    throw new InvalidDataException("not an Xbox 360 package");

                // Header values are big-endian, except the file-table count and the file-table
                // block, which are little-endian.
                long headerSize = BE32(head, 0x0340);
                ContentType = BE32(head, 0x0344);
                TitleId = BE32(head, 0x0360);
                // A nonzero value here is refused as an SVOD package.
                if (BE32(head, 0x03A9) != 0)
                    throw new InvalidDataException("SVOD packages are not supported");

                // Bit 0 selects one hash table per level instead of two; bit 1 makes NextBlock
                // start from the second copy of the top table.
                byte volFlags = head[0x037B];
                _readOnly = (volFlags & 1) != 0;
                _rootActive = (volFlags & 2) != 0;
                _fileTableCount = head[0x037C] | head[0x037D] << 8;
                _fileTableBlock = LE24(head, 0x037E);
                _totalBlocks = BE32(head, 0x0395);
                DisplayName = Utf16BE(head, 0x0411, 0x100);

                _blocksPerHashTable = _readOnly ? 1 : 2;
                _step0 = L0 + _blocksPerHashTable;
                _step1 = L1 + 171 * _blocksPerHashTable;
                // Rounds the header size up to a whole block: 0xB2A0 gives 0xC000, and a size
                // already on a block boundary stays the same.
                _base = (headerSize + Block - 1) & ~(long)(Block - 1);
            }
            catch
            {
                _file.Dispose();
                throw;
            }
        }

        /// <summary>
        /// Content type 2 is DLC and 1 is a save; Installer.Rejection refuses any other type.
        /// </summary>
        public bool IsDlc { get { return ContentType == 0x00000002; } }
        public bool IsSave { get { return ContentType == 0x00000001; } }

        public void Dispose() { _file.Dispose(); }

        // ---- block geometry -------------------------------------------------

        private long BlockOffset(long index)
        {
            // blocks occupied by the hash tables sitting in front of this data block
            long stride = L0;
            // extra counts the data blocks before this one plus, at each level, the hash tables in
            // front of it, each taking _blocksPerHashTable blocks. Example with one block per
            // table: index 0 gives 1 (its level-0 table), and index 170 gives 170 + 2 + 1 = 173
            // (two level-0 tables and the level-1 table). The loop stops at the first level whose
            // stride exceeds the index.
            long extra = index;
            for (int level = 0; level < 3; level++)
            {
                extra += (index + stride) / stride * _blocksPerHashTable;
                if (index < stride) break;
                stride *= L0;
            }
            return _base + extra * Block;
        }

        /// <summary>
        /// Returns the block number, relative to _base and counting hash and data blocks alike, of
        /// the table at the given level that covers a data block. Example with one block per table:
        /// index 170 at level 0 gives 171 + 1 = 172.
        /// </summary>
        private long HashBlockNumber(long index, int level)
        {
            if (level == 0)
            {
                if (index < L0)
                    return 0;
                long bn = index / L0 * _step0 + (index / L1 + 1) * _blocksPerHashTable;
                // Indexes from L1 upward add the blocks of one more table.
                if (index >= L1)
                    bn += _blocksPerHashTable;
                return bn;
            }
            if (level == 1)
            {
                if (index < L1)
                    return _step0;
                return index / L1 * _step1 + _blocksPerHashTable;
            }
            return _step1;
        }

        /// <summary>
        /// A short read throws instead of caching partial data.
        /// </summary>
        private byte[] Table(long offset)
        {
            byte[] t;
            if (_tables.TryGetValue(offset, out t))
                return t;
            t = new byte[Block];
            if (ReadFully(_file, offset, t, Block) != Block)
                throw new InvalidDataException("package file is cut short");
            _tables[offset] = t;
            return t;
        }

        /// <summary>
        /// Tables hold 24-byte records, and bytes 20 to 23 of a record are read big-endian.
        /// Example: record 5 starts at byte 120, so its value is read at 140.
        /// </summary>
        private static uint Info(byte[] table, long record)
        {
            return BE32(table, (int)(record * 24 + 20));
        }

        /// <summary>
        /// The next block number comes from the low 24 bits of the level-0 record. With one table
        /// per level there is no copy to choose. With two, _rootActive picks the starting copy, and
        /// at each lower level the 0x40000000 bit of the record above picks which copy of the table
        /// below to read. Levels 1 and 2 are consulted only when _totalBlocks is large enough to
        /// need them.
        /// </summary>
        private int NextBlock(long index)
        {
            long offset = 0;
            long l0 = _base + HashBlockNumber(index, 0) * Block;
            if (!_readOnly)
            {
                if (_rootActive)
                    offset = Block;
                if (_totalBlocks > L0)
                {
                    long l1 = _base + HashBlockNumber(index, 1) * Block;
                    if (_totalBlocks > L1)
                    {
                        long l2 = _base + HashBlockNumber(index, 2) * Block;
                        uint e2 = Info(Table(l2 + offset), (index / L1) % L0);
                        offset = (e2 & 0x40000000) != 0 ? Block : 0;
                    }
                    uint e1 = Info(Table(l1 + offset), (index / L0) % L0);
                    offset = (e1 & 0x40000000) != 0 ? Block : 0;
                }
            }
            return (int)(Info(Table(l0 + offset), index % L0) & EndOfChain);
        }

        // ---- file table and contents ---------------------------------------

        public List<StfsEntry> Entries()
        {
            var list = new List<StfsEntry>();
            int block = _fileTableBlock;
            byte[] b = new byte[Block];
            // Each file-table block holds 64 entries of 64 bytes. A zero first byte ends that
            // block's entries but not the walk along the chain. Parent links count every slot, so
            // the slots left empty are kept as nameless folders, which nothing unpacks.
            for (int n = 0; n < _fileTableCount; n++)
            {
                // Example: if block 0 held 10 entries, 54 placeholders bring the count to 64
                // before block 1 is read.
                while (list.Count < n * 0x40)
                    list.Add(new StfsEntry { Name = "", IsDirectory = true });
                if (ReadFully(_file, BlockOffset(block), b, Block) != Block)
                    throw new InvalidDataException("package file is cut short");
                for (int i = 0; i < 0x40; i++)
                {
                    int o = i * 0x40;
                    if (b[o] == 0) break;
                    // The low six bits give the name length (at most 63 bytes), and bit 7 marks a
                    // directory.
                    byte packed = b[o + 0x28];
                    var e = new StfsEntry();
                    e.Name = Encoding.GetEncoding(28591).GetString(b, o, packed & 0x3F);
                    e.IsDirectory = (packed & 0x80) != 0;
                    e.AllocatedBlocks = LE24(b, o + 0x2C);
                    e.StartBlock = LE24(b, o + 0x2F);
                    // The parent slot is a big-endian 16-bit value, while the block fields above
                    // are little-endian 24-bit.
                    e.Parent = b[o + 0x32] << 8 | b[o + 0x33];
                    e.Length = BE32(b, o + 0x34);
                    list.Add(e);
                }
                // File-table blocks are chained through the hash tables like data blocks; the loop
                // also stops after _fileTableCount blocks.
                block = NextBlock(block);
                if (block == EndOfChain)
                    break;
            }
            return list;
        }

        /// <summary>
        /// Walks parent links up to the 0xFFFF root, putting each name in front and joining with
        /// backslashes: kit under data under the root gives data\kit. An index outside the list, or
        /// more than 64 steps as a cycle would cause, throws.
        /// </summary>
        public string RelativePath(List<StfsEntry> entries, int index)
        {
            var parts = new List<string>();
            int i = index, safety = 0;
            while (i != 0xFFFF)
            {
                if (i < 0 || i >= entries.Count || ++safety > 64)
                    throw new InvalidDataException("bad directory tree");
                parts.Insert(0, entries[i].Name);
                i = entries[i].Parent;
            }
            return string.Join("\\", parts);
        }

        public byte[] ReadFile(StfsEntry e)
        {
            // Worked: 5000 bytes are read as 4096 then 904, using two blocks. A chain that ends
            // early, a package file cut short, or a block count different from AllocatedBlocks,
            // throws rather than returning partial data.
            byte[] data = new byte[e.Length];
            int written = 0;
            long remaining = e.Length;
            int block = e.StartBlock;
            int n = 0;
            while (remaining > 0 && block != EndOfChain)
            {
                int chunk = (int)Math.Min(Block, remaining);
                // Each chunk is read straight into data at offset written, so no copy is needed.
                if (ReadFully(_file, BlockOffset(block), data, chunk, written) != chunk)
                    throw new InvalidDataException("package file is cut short");
                written += chunk;
                remaining -= chunk;
                n++;
                block = NextBlock(block);
            }
            if (remaining != 0 || n != e.AllocatedBlocks)
                throw new InvalidDataException(string.Format("bad block chain for {0}: {1} bytes missing, {2}/{3} blocks",
                    e.Name, remaining, n, e.AllocatedBlocks));
            return data;
        }

        // ---- helpers --------------------------------------------------------

        internal static uint BE32(byte[] b, int o)
        {
            // Example: bytes 00 00 01 02 give 0x102 (258).
            return (uint)(b[o] << 24 | b[o + 1] << 16 | b[o + 2] << 8 | b[o + 3]);
        }

        private static int LE24(byte[] b, int o)
        {
            // Example: bytes 01 02 03 give 0x030201.
            return b[o] | b[o + 1] << 8 | b[o + 2] << 16;
        }

        /// <summary>
        /// Stops at the first aligned pair of zero bytes or at max bytes, so a name filling a
        /// 0x100-byte field (128 characters) needs no terminator. A field starting with two zeros
        /// gives an empty string.
        /// </summary>
        private static string Utf16BE(byte[] b, int o, int max)
        {
            int len = 0;
            while (len + 1 < max && !(b[o + len] == 0 && b[o + len + 1] == 0))
                len += 2;
            return Encoding.BigEndianUnicode.GetString(b, o, len);
        }

        /// <summary>Reads up to count bytes; returns how many were read.</summary>
        private static int ReadFully(FileStream f, long offset, byte[] buf, int count, int bufOffset = 0)
        {
            // Read may return fewer bytes than asked, so the loop repeats until count bytes arrive
            // or the file ends; callers compare the total with what they needed.
            f.Seek(offset, SeekOrigin.Begin);
            int total = 0;
            while (total < count)
            {
                int n = f.Read(buf, bufOffset + total, count - total);
                if (n <= 0) break;
                total += n;
            }
            return total;
        }
    }
}
