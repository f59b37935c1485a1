using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Cymebex.XContent.Tests
{
    /// <summary>
    /// Test helper: writes an STFS package laid out the way StfsPackage reads it, with real SHA-1
    /// hash tables, so the tests hand the program files like the ones copied off a console.
    /// </summary>
    internal sealed class PackageWriter
    {
        private const int Block = 0x1000;
        private const int L0 = 170;
        private const int EndOfChain = 0xFFFFFF;

        private sealed class Item
        {
            public string Name;
            public int Parent;
            public byte[] Data;
            public int Start, Count;
        }

        private readonly List<Item> _items = new List<Item>();
        private byte[][] _blocks;
        private int[] _next;
        private int _used;

        public uint ContentType = 2;
        public uint TitleId = Installer.GameTitleId;
        public uint DescriptorType;
        public string DisplayName = "";
        // Read-only packages keep one copy of each hash table; the others two, of which the one
        // not in use holds wrong links.
        public bool ReadOnly = true;
        // Two-copy packages only: the top table's current copy is the second.
        public bool SecondTopCopy;
        // Hands out block numbers from the last down, so every chain runs backwards.
        public bool Backwards;
        // Ends every chain after its first block.
        public bool CutChains;

        /// <summary>Adds a folder and returns its index, to be given as a parent.</summary>
        public int Folder(string name, int parent = 0xFFFF)
        {
            _items.Add(new Item { Name = name, Parent = parent });
            return _items.Count - 1;
        }

        public PackageWriter File(string name, byte[] data, int parent = 0xFFFF)
        {
            _items.Add(new Item { Name = name, Parent = parent, Data = data });
            return this;
        }

        public void Write(string path)
        {
            int tableBlocks = (_items.Count + 63) / 64;
            int total = tableBlocks;
            foreach (Item it in _items)
                if (it.Data != null)
                    total += it.Count = (it.Data.Length + Block - 1) / Block;
            _blocks = new byte[total][];
            _next = new int[total];
            _used = 0;

            foreach (Item it in _items)
                if (it.Data != null)
                    it.Start = Chain(it.Data, it.Count);
            byte[] table = new byte[tableBlocks * Block];
            for (int i = 0; i < _items.Count; i++)
            {
                Item it = _items[i];
                int o = i * 64;
                Encoding.ASCII.GetBytes(it.Name, 0, it.Name.Length, table, o);
                table[o + 0x28] = (byte)(it.Name.Length | (it.Data == null ? 0x80 : 0));
                PutLE24(table, o + 0x29, it.Count);
                PutLE24(table, o + 0x2C, it.Count);
                PutLE24(table, o + 0x2F, it.Start);
                table[o + 0x32] = (byte)(it.Parent >> 8);
                table[o + 0x33] = (byte)it.Parent;
                Installer.PutBE32(table, o + 0x34, (uint)(it.Data == null ? 0 : it.Data.Length));
            }
            int tableStart = Chain(table, tableBlocks);

            // Tables bottom-up: a level-0 record hashes a data block and links the next one; a
            // level-1 record hashes the current copy of a level-0 table and tells by 0x40000000
            // whether that copy is the second. The tests need no third level.
            Table[] level0 = Tables((total + L0 - 1) / L0, total <= L0,
                n => n < total ? Record(_blocks[n], 0x80000000u | (uint)_next[n]) : null);
            Table top = total <= L0 ? level0[0]
                : Tables(1, true, n => n < level0.Length ? level0[n].Record() : null)[0];

            byte[] head = new byte[0xA000];
            Encoding.ASCII.GetBytes("LIVE", 0, 4, head, 0);
            Installer.PutBE32(head, 0x340, 0x971A);
            Installer.PutBE32(head, 0x344, ContentType);
            Installer.PutBE32(head, 0x360, TitleId);
            head[0x37B] = (byte)((ReadOnly ? 1 : 0) | (SecondTopCopy ? 2 : 0));
            head[0x37C] = (byte)tableBlocks;
            head[0x37D] = (byte)(tableBlocks >> 8);
            PutLE24(head, 0x37E, tableStart);
            Array.Copy(top.Record(), 0, head, 0x381, 20);
            Installer.PutBE32(head, 0x395, (uint)total);
            Installer.PutBE32(head, 0x3A9, DescriptorType);
            byte[] name = Encoding.BigEndianUnicode.GetBytes(DisplayName);
            Array.Copy(name, 0, head, 0x411, name.Length);

            // Each level-0 table stands before its 170 blocks, and the level-1 table after the
            // first 170.
            using (var f = new FileStream(path, FileMode.Create))
            {
                f.Write(head, 0, head.Length);
                for (int n = 0; n < total; n++)
                {
                    if (n == L0)
                        top.Write(f);
                    if (n % L0 == 0)
                        level0[n / L0].Write(f);
                    f.Write(_blocks[n], 0, Block);
                }
            }
        }

        /// <summary>Stores data in count blocks, linked in order, and returns the first.</summary>
        private int Chain(byte[] data, int count)
        {
            int first = EndOfChain, last = -1;
            for (int i = 0; i < count; i++)
            {
                int n = Backwards ? _blocks.Length - 1 - _used++ : _used++;
                _blocks[n] = new byte[Block];
                Array.Copy(data, i * Block, _blocks[n], 0, Math.Min(Block, data.Length - i * Block));
                if (last < 0)
                    first = n;
                else
                    _next[last] = CutChains && i == 1 ? EndOfChain : n;
                _next[n] = EndOfChain;
                last = n;
            }
            return first;
        }

        private sealed class Table
        {
            public byte[][] Copies;
            public int Current;

            /// <summary>The record that hashes and points at this table's current copy.</summary>
            public byte[] Record()
            {
                return PackageWriter.Record(Copies[Current], 0x80000000u | (Current == 1 ? 0x40000000u : 0));
            }

            public void Write(Stream f)
            {
                foreach (byte[] copy in Copies)
                    f.Write(copy, 0, Block);
            }
        }

        /// <summary>
        /// Makes count tables from records numbered across them. In two-copy packages the top
        /// table's current copy follows SecondTopCopy and a lower one's is the second when its
        /// number is odd; the other copy has its links turned wrong.
        /// </summary>
        private Table[] Tables(int count, bool isTop, Func<int, byte[]> record)
        {
            var tables = new Table[count];
            for (int t = 0; t < count; t++)
            {
                var table = new Table { Copies = new byte[ReadOnly ? 1 : 2][] };
                table.Current = ReadOnly ? 0 : isTop ? (SecondTopCopy ? 1 : 0) : t % 2;
                for (int c = 0; c < table.Copies.Length; c++)
                    table.Copies[c] = new byte[Block];
                for (int r = 0; r < L0; r++)
                {
                    byte[] rec = record(t * L0 + r);
                    if (rec == null)
                        break;
                    Array.Copy(rec, 0, table.Copies[table.Current], r * 24, 24);
                    if (!ReadOnly)
                    {
                        Installer.PutBE32(rec, 20, StfsPackage.BE32(rec, 20) ^ 0x40FFFFFF);
                        Array.Copy(rec, 0, table.Copies[1 - table.Current], r * 24, 24);
                    }
                }
                tables[t] = table;
            }
            return tables;
        }

        private static byte[] Record(byte[] block, uint info)
        {
            byte[] rec = new byte[24];
            using (SHA1 sha = SHA1.Create())
                Array.Copy(sha.ComputeHash(block), rec, 20);
            Installer.PutBE32(rec, 20, info);
            return rec;
        }

        private static void PutLE24(byte[] b, int o, int v)
        {
            b[o] = (byte)v;
            b[o + 1] = (byte)(v >> 8);
            b[o + 2] = (byte)(v >> 16);
        }
    }
}
