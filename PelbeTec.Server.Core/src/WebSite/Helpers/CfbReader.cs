using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace WebSite.Helpers;

/// <summary>
/// Đọc tối thiểu CFB (OLE2/Compound File) – đủ để liệt kê stream, trích Ole10Native & kiểm tra $CompObj.
/// Hỗ trợ: FAT/MiniFAT, DIFAT, RootEntry mini-stream.
/// </summary>
public sealed class CfbReader
{
    /// <summary>
    /// Result of ParseOle10Native. Every member defaults to an empty value, never null, so members
    /// need no null check.
    /// </summary>
    public sealed class Ole10NativeData
    {
        public string FileName { get; set; } = "";
        public string OriginalPath { get; set; } = "";
        public string TempPath { get; set; } = "";
        public byte[] Data { get; set; } = Array.Empty<byte>();
    }

    public sealed class CompObjInfo
    {
        public string AnsiUserType { get; set; } = "";
        public string AnsiClipboardFormat { get; set; } = "";
    }

    // Directory Entry types
    public enum CfbDirEntryType : byte
    {
        Unknown = 0,
        Storage = 1,
        Stream = 2,
        Root = 5
    }

    // Special sector ids
    private const uint FREESECT = 0xFFFFFFFF;
    private const uint ENDOFCHAIN = 0xFFFFFFFE;
    private const uint FATSECT = 0xFFFFFFFD;
    private const uint DIFSECT = 0xFFFFFFFC;

    private readonly byte[] _buf;
    private readonly int _sectorSize;
    private readonly int _miniSectorSize;
    /// <summary>
    /// Streams smaller than this are read from the mini stream. Streams at or above it are read
    /// from regular sectors.
    /// </summary>
    private readonly uint _minStreamCutoff; // MiniStreamCutoffSize (mặc định 4096)

    private readonly List<uint> _fatSectors = new(); // danh sách sector chứa FAT
    private readonly List<uint> _difSectors = new(); // chuỗi sectors DIFAT
    private readonly List<uint> _miniFatSectors = new(); // phân tách theo sector để tra

    private readonly List<uint> _fat = new();    // FAT đã nối thành list
    private readonly List<uint> _miniFat = new();    // MiniFAT đã nối thành list

    private readonly byte[] _dirStream;          // toàn bộ Directory stream (đã nối chuỗi)
    private readonly List<CfbDirEntry> _dirEntries = new(); // đã parse cây thư mục

    private readonly uint _firstDirSector;
    private readonly uint _firstMiniFatSector;
    private readonly uint _miniFatSectorCount;
    private readonly uint _firstDifSector;
    private readonly uint _difSectorCount;

    private readonly uint _fatSectorCount;
    private readonly uint _firstFatSector;

    private CfbDirEntry? _root;

    /// <summary>Khởi tạo CfbReader từ bytes OLE2 (vd: oleObject1.bin)</summary>
    public CfbReader(byte[] oleObjectBin)
    {
        // The header takes the first 512 bytes, and the DIFAT array read below ends exactly at
        // 512. This check keeps every fixed header read inside the buffer.
        _buf = oleObjectBin ?? throw new ArgumentNullException(nameof(oleObjectBin));
        if (_buf.Length < 512)
            throw new InvalidDataException("Buffer too small: not a CFB/OLE file.");

        // Kiểm tra signature D0 CF 11 E0 A1 B1 1A E1
        byte[] sig = new byte[] { 0xD0, 0xCF, 0x11, 0xE0, 0xA1, 0xB1, 0x1A, 0xE1 };

        for (int i = 0; i < sig.Length; i++)
            if (_buf[i] != sig[i])
                throw new InvalidDataException("Not a CFB file (signature mismatch).");

        // Header chính (https://learn.microsoft.com/zh-cn/openspecs/windows_protocols/ms-cfb/8a9b2902-3c8b-4e9b-899c-cd22b38ad9b7 hoặc pv-writer)
        ushort sectorShift = ReadUInt16(0x1E); // 2^sectorShift => ushort (PowerOf2) -> 512 nếu 9
        ushort miniSectorShift = ReadUInt16(0x20);  // 2^miniSectorShift => ushort (PowerOf2) -> 64 nếu 6
        // Example: a shift of 9 gives 512-byte sectors and 12 gives 4096. A mini shift of 6 gives
        // 64-byte mini sectors.
        _sectorSize = 1 << sectorShift;
        _miniSectorSize = 1 << miniSectorShift;   // thường 64

        _minStreamCutoff = ReadUInt32(0x38); // thường 4096
        _fatSectorCount = ReadUInt32(0x2C); // Số FAT sectors
        _firstDirSector = ReadUInt32(0x30);
        _firstMiniFatSector = ReadUInt32(0x3C);
        _miniFatSectorCount = ReadUInt32(0x40);
        _firstDifSector = ReadUInt32(0x44);
        _difSectorCount = ReadUInt32(0x48);

        // DIFAT tại header: 109 số (offset 0x4C); mỗi số 4 byte ⇒ mảng 0x4C..0x200
        for (int i = 0; i < 109; i++)
        {
            // 109 entries of 4 bytes from 0x4C take 436 bytes and end at 0x200, the header
            // boundary. Free slots are skipped, so _fatSectors holds only used ids, in header
            // order.
            uint sid = ReadUInt32(0x4C + 4 * i);
            if (sid != FREESECT) _fatSectors.Add(sid);
        }

        // DIFAT chaining (nếu có)
        if (_difSectorCount > 0)
        {
            uint difSid = _firstDifSector;
            var visitedDif = new HashSet<uint>();
            // Stops at the declared count or an end-of-chain marker, whichever comes first. The
            // visited set turns a looping chain into an exception instead of an endless read.
            for (int k = 0; k < _difSectorCount && difSid != ENDOFCHAIN; k++)
            {
                if (!visitedDif.Add(difSid))
                    throw new InvalidDataException("DIFAT chain contains a cycle.");
                byte[] sec = ReadSector(difSid);
                // mỗi block: 127 uint32 (127*4=508) + next DIFAT sector (4 bytes cuối)
                int entries = (_sectorSize / 4) - 1;
                // Every slot but the last holds a FAT sector id. With 512-byte sectors that is 127
                // ids, and the final 4 bytes point to the next DIFAT sector.
                for (int i = 0; i < entries; i++)
                {
                    uint sid = BitConverter.ToUInt32(sec, i * 4);
                    if (sid != FREESECT) _fatSectors.Add(sid);
                }
                difSid = BitConverter.ToUInt32(sec, (_sectorSize - 4));
            }
        }

        // Tạo FAT từ list sectors FATSECT
        BuildFat();

        // Must come after BuildFat, because walking any sector chain looks up the next id in _fat.
        _dirStream = ReadChainToBuffer(_firstDirSector);

        // Nạp MiniFAT (nếu có)
        if (_miniFatSectorCount > 0 && _firstMiniFatSector != FREESECT)
        {
            // The MiniFAT is stored in regular sectors, so it is read through the FAT chain. Each
            // 4 bytes becomes one next-mini-sector entry.
            byte[] miniFatBytes = ReadChainToBuffer(_firstMiniFatSector);
            int miniFatCount = miniFatBytes.Length / 4;
            for (int i = 0; i < miniFatCount; i++)
                _miniFat.Add(BitConverter.ToUInt32(miniFatBytes, i * 4));
        }

        // Parse directory entries
        int dirEntryCount = _dirStream.Length / 128;
        // Each directory entry is 128 bytes, four per 512-byte sector. Leftover bytes short of a
        // full entry are ignored, and an entry's index is its stream id.
        for (int sid = 0; sid < dirEntryCount; sid++)
        {
            var e = ParseDirEntry(_dirStream, sid * 128, sid);
            _dirEntries.Add(e);
        }
        if (_dirEntries.Count == 0)
            throw new InvalidDataException("Missing directory entries.");
        // _root must be set before any mini-stream read, since the mini stream's container is the
        // root entry's own sector chain.
        _root = _dirEntries[0]; // Root Entry luôn ở SID 0
        BuildFullPaths();
    }

    /// <summary>Liệt kê thư mục/stream (giống tree)</summary>
    public IReadOnlyList<EntryInfo> Entries
    {
        get
        {
            // Every access re-reads each stream's content from the buffer. Storages and the root
            // get null content.
            var list = new List<EntryInfo>(_dirEntries.Count);
            foreach (var d in _dirEntries)
            {
                byte[]? content = null;
                if (d.Type == CfbDirEntryType.Stream)
                {
                    content = ReadStreamContent(d);   // đọc nội dung tại đây (FAT/miniFAT)
                }

                list.Add(new EntryInfo
                {
                    FullPath = d.FullPath,
                    Name = d.Name,
                    Content = content,
                    Clsid = d.Clsid == Guid.Empty ? null : d.Clsid,
                    Created = d.CreateTime,
                    Modified = d.ModifyTime,
                    Type = d.Type,
                    Size = (long)d.Size
                });
            }
            return list;
        }
    }

    /// <summary>Đọc stream theo tên root-based path, vd: "/CompObj" hoặc "/Ole10Native"</summary>
    public byte[]? GetStream(string fullPath)
    {
        // Full paths are the root entry's name plus "/", then names joined by "/", with storages
        // ending in "/". The argument must match that form, ignoring case, and the first match in
        // directory order wins.
        var e = _dirEntries.FirstOrDefault(x => x.FullPath.Equals(fullPath, StringComparison.OrdinalIgnoreCase));
        if (e == null || e.Type != CfbDirEntryType.Stream) return null;
        return ReadStreamContent(e);
    }

    /// <summary>Các stream tiêu biểu bên trong nhúng</summary>
    public IEnumerable<EntryInfo> GetEmbeddedOleStreams()
    {
        foreach (var d in _dirEntries)
        {
            if (d.Type != CfbDirEntryType.Stream) continue;

            // Các tên phổ biến bên trong ForeignObject1
            if (d.FullPath.Contains("/Ole", StringComparison.OrdinalIgnoreCase) ||
                d.FullPath.EndsWith("/Ole10Native", StringComparison.OrdinalIgnoreCase) ||
                d.Name.StartsWith("\u0001"))
            {
                yield return new EntryInfo()
                {
                    FullPath = d.FullPath,
                    Name = d.Name,
                    Content = ReadStreamContent(d),
                    Clsid = d.Clsid == Guid.Empty ? null : d.Clsid,
                    Created = d.CreateTime,
                    Modified = d.ModifyTime,
                    Type = d.Type,
                    Size = (long)d.Size
                };
            }
        }
    }

    /// <summary>Parse Ole10Native theo cấu trúc phổ biến (UI names + embedded data)</summary>
    public static Ole10NativeData? ParseOle10Native(byte[] buf)
    {
        // Cấu trúc thường gặp (không bắt buộc 100% vì mỗi nguồn có khác biệt):
        // DWORD dwDataSize (sizeof this), BYTE fileFormatNumber (2), 
        // ... FileName, OriginalPath, TempPath (ASCIZ),
        // DWORD nativeSize, nativeData...
        try
        {
            // Any read past the end throws and lands in the catch, so truncated input yields null
            // rather than a partial result.
            using var ms = new MemoryStream(buf, writable: false);
            using var br = new BinaryReader(ms, Encoding.Default);

            // The declared size is read but never used to bound the reads that follow.
            _ = br.ReadInt32(); // dwDataSize
            // Một số generator thêm byte số format; thử nhận diện
            long pos = ms.Position;
            // Peeks one byte and rewinds. When that byte is 0x02 or 0x00, two bytes are skipped
            // before the first name string.
            byte maybeFormat = br.ReadByte();
            ms.Position = pos;
            if (maybeFormat == 0x02 || maybeFormat == 0x00)
            {
                // có thể thêm 2 bytes (format/flags)
                br.ReadBytes(2);
            }

            // Reads until a zero byte with no length limit. Running out of input throws into the
            // catch.
            string ReadZ()
            {
                // đọc cho đến \0
                List<byte> lb = new(128);
                while (true)
                {
                    byte b = br.ReadByte();
                    if (b == 0x00) break;
                    lb.Add(b);
                }
                return Encoding.Default.GetString(lb.ToArray());
            }

            string fileName = ReadZ();
            string originalPath = ReadZ();
            string tempPath = ReadZ();
            int nativeSize = br.ReadInt32();
            // A negative size throws into the catch. A size larger than what remains returns only
            // the bytes left.
            byte[] dataBlock = br.ReadBytes(nativeSize);

            return new Ole10NativeData
            {
                FileName = fileName,
                OriginalPath = originalPath,
                TempPath = tempPath,
                Data = dataBlock
            };

        }
        catch
        {
            return null; // nếu không parse được, caller có thể lưu nguyên stream
        }
    }

    /// <summary>Parse nhanh $CompObj để biết type chính (ANSI user type) và CF_FORMAT</summary>
    public static CompObjInfo? ParseCompObj(byte[] buf)
    {
        // CompObjHeader: 28 bytes reserved, DWORD version, DWORD nextOffset (chuỗi UTF8/ANSI đầu t)
        // Cách đơn giản hiệu quả: tìm 2 chuỗi Ansi sau header.
        try
        {
            using var ms = new MemoryStream(buf, writable: false);
            using var br = new BinaryReader(ms, Encoding.Default);

            // Input shorter than 28 bytes returns null. The user-type string is read starting
            // right after those 28 bytes.
            if (ms.Length < 28)
                return null;

            ms.Position = 28;
            // The length prefix is skipped, and the string is read up to its zero terminator.
            br.ReadInt32(); // độ dài chuỗi AnsiUserType
            string userType = ReadAnsiZ(br);

            // Sau đó có thể là 4 bytes (cbFormat) + chuỗi CF_FORMAT (VD see ECF [MS-OLEDS] - Version 20200713)
            br.ReadInt32(); // cbFormat
            string clipFmt = ReadAnsiZ(br);

            // Phần tiếp theo là dữ liệu UniCode (nếu có)
            string _ = ReadAnsiZ(br);
            return new CompObjInfo { AnsiUserType = userType, AnsiClipboardFormat = clipFmt };
        }
        catch { return null; }

        // Hàm cục bộ
        string ReadAnsiZ(BinaryReader br)
        {
            // Unlike ReadZ in ParseOle10Native, this stops at end of input without throwing.
            // Missing trailing strings therefore come back empty instead of making the whole
            // result null.
            List<byte> l = new(64);
            while (br.BaseStream.Position < br.BaseStream.Length)
            {
                byte b = br.ReadByte();
                if (b == 0x00) break;
                l.Add(b);
            }
            return Encoding.Default.GetString(l.ToArray());
        }
    }

    /* =======================  Helpers & Core CFB logic  ======================= */
    private void BuildFat()
    {
        // Mỗi FATSECT là một sector đầy uint32
        foreach (uint fatSid in _fatSectors)
        {
            // FAT sectors are appended in _fatSectors order, so entry i of _fat is the next id
            // after sector i. With 512-byte sectors each contributes 128 entries, so the second
            // FAT sector covers ids 128 to 255.
            byte[] sec = ReadSector(fatSid);
            int n = _sectorSize / 4;
            for (int i = 0; i < n; i++)
                _fat.Add(BitConverter.ToUInt32(sec, i * 4));
        }
    }

    private byte[] ReadSector(uint sectorId)
    {
        // Kiểm tra giá trị hợp lệ
        if (sectorId == FREESECT || sectorId == ENDOFCHAIN || sectorId == FATSECT || sectorId == DIFSECT)
            throw new InvalidDataException($"Request to read a special sector: {sectorId:X8}");

        // Sector 0 begins right after the header, so sector N starts at (N + 1) * sectorSize. With
        // 512-byte sectors, sector 3 starts at byte 2048, and the long operand keeps the product
        // from overflowing.
        long offset = (sectorId + 1) * (long)_sectorSize;
        if (offset < 0 || offset + _sectorSize > _buf.Length)
            throw new InvalidDataException("Sector is out of buffer range.");

        var data = new byte[_sectorSize];
        // Returns a copy, so callers may change the result without touching _buf.
        Buffer.BlockCopy(_buf, (int)offset, data, 0, _sectorSize);
        return data;
    }

    /// <summary>
    /// Always returns whole sectors. Callers that need an exact length trim the result themselves.
    /// </summary>
    private byte[] ReadChainToBuffer(uint firstSector, bool useMiniStream = false)
    {
        if (firstSector == FREESECT || firstSector == ENDOFCHAIN || firstSector == FREESECT)
            return Array.Empty<byte>();

        if (!useMiniStream)
        {
            // FAT chain
            var blocks = new List<byte[]>();
            var visited = new HashSet<uint>();

            uint sid = firstSector;
            while (sid != ENDOFCHAIN)
            {
                // The visited set makes a looping chain throw instead of reading forever.
                if (!visited.Add(sid))
                    throw new InvalidDataException("Sector chain contains a cycle.");
                blocks.Add(ReadSector(sid));
                sid = _fat[(int)sid];
                // lưu ý: _fat[ENDOFCHAIN/FREESECT] không bao giờ được tra
            }
            return Concat(blocks);
        }
        else
        {
            // Mini stream theo chuỗi MiniFAT
            if (_root == null) throw new InvalidOperationException("Root is not ready.");
            // The whole mini stream container is re-read from the root's regular chain on every
            // call.
            var miniStreamContainer = ReadChainToBuffer(_root.StartSector); // RootEntry luôn là chuỗi FAT thường
            int msz = _miniSectorSize;

            var blocks = new List<byte[]>();
            var visited = new HashSet<uint>();
            uint sid = firstSector;
            while (sid != ENDOFCHAIN)
            {
                if (!visited.Add(sid))
                    throw new InvalidDataException("Mini sector chain contains a cycle.");
                // Mini sector ids index the container directly. With 64-byte mini sectors, id 5
                // covers bytes 320 to 383.
                long offset = (long)sid * msz;
                if (offset < 0 || offset + msz > miniStreamContainer.Length)
                    throw new InvalidDataException("Mini sector is out of range.");

                var sec = new byte[msz];
                Buffer.BlockCopy(miniStreamContainer, (int)offset, sec, 0, msz);
                blocks.Add(sec);
                sid = _miniFat[(int)sid];
            }
            return Concat(blocks);
        }
    }

    private static byte[] Concat(List<byte[]> parts)
    {
        var total = parts.Sum(a => a.Length);
        var result = new byte[total];
        int offset = 0;
        foreach (var p in parts)
        {
            Buffer.BlockCopy(p, 0, result, offset, p.Length);
            offset += p.Length;
        }
        return result;
    }

    private CfbDirEntry ParseDirEntry(byte[] dir, int off, int sid)
    {
        var e = new CfbDirEntry();

        // The stored length counts bytes including the terminator, so 12 means 6 UTF-16 chars, 5
        // visible after trimming. Math.Min keeps the read inside the 64-byte name field.
        int nameLenBytes = BitConverter.ToUInt16(dir, off + 64); // bytes, bao gồm '\0'
        int nameCharLen = (nameLenBytes / 2); // UTF16 chars

        if (nameCharLen > 0)
        {
            string name = Encoding.Unicode.GetString(dir, off, Math.Min(64, nameCharLen * 2)); // tên tối đa 31 ký tự + '\0'
            e.Name = name.TrimEnd('\0');
        }

        // A type byte outside the declared enum members is kept as its raw value.
        e.Type = (CfbDirEntryType)dir[off + 66];
        e.Color = dir[off + 67];
        // These are read as signed, so the all-ones "no entry" id becomes -1, the value
        // BuildFullPaths tests for.
        e.LeftSiblingSid = BitConverter.ToInt32(dir, off + 68);
        e.RightSiblingSid = BitConverter.ToInt32(dir, off + 72);
        e.ChildSid = BitConverter.ToInt32(dir, off + 76);

        var clsidBytes = new byte[16];
        Buffer.BlockCopy(dir, off + 80, clsidBytes, 0, 16);
        e.Clsid = new Guid(clsidBytes);

        e.StateBits = BitConverter.ToUInt32(dir, off + 96);
        // Raw FILETIME values. Zero or negative values become null.
        long cTime = BitConverter.ToInt64(dir, off + 100);
        long mTime = BitConverter.ToInt64(dir, off + 108);
        e.CreateTime = FileTimeToDateTimeNullable(cTime);
        e.ModifyTime = FileTimeToDateTimeNullable(mTime);

        e.StartSector = BitConverter.ToUInt32(dir, off + 116);
        e.Size = BitConverter.ToUInt64(dir, off + 120);
        e.Sid = sid;
        return e;
    }

    private static DateTime? FileTimeToDateTimeNullable(long fileTime)
    {
        if (fileTime <= 0) return null;
        // FromFileTimeUtc throws on values beyond the DateTime range, and those also become null.
        try { return DateTime.FromFileTimeUtc(fileTime); }
        catch { return null; }
    }

    /// <summary>
    /// Walks each sibling tree in order (left, node, right) and descends into children. Every
    /// reachable entry gets its parent's path plus its own name, and reaching any entry twice
    /// throws.
    /// </summary>
    private void BuildFullPaths()
    {
        var visitedEntries = new HashSet<int>();

        void walkChildren(CfbDirEntry parent, int childSid)
        {
            if (childSid < 0 || childSid >= _dirEntries.Count) return;

            void VisitNode(int sid)
            {
                if (sid < 0) return;
                if (!visitedEntries.Add(sid))
                    throw new InvalidDataException("Directory tree contains a cycle.");
                var entry = _dirEntries[sid];

                // traverse left siblings first, then node, then right siblings
                if (entry.LeftSiblingSid != -1) VisitNode(entry.LeftSiblingSid);

                // Example: root "R" gives "R/", storage "S" beneath it gives "R/S/", and stream
                // "X" inside S gives "R/S/X".
                entry.FullPath = parent.FullPath + entry.Name
                    + ((entry.Type == CfbDirEntryType.Storage || entry.Type == CfbDirEntryType.Root) ? "/" : "");

                if (entry.ChildSid != -1)
                    walkChildren(entry, entry.ChildSid);

                if (entry.RightSiblingSid != -1) VisitNode(entry.RightSiblingSid);
            }
            VisitNode(childSid);
        }

        // reset paths
        foreach (var d in _dirEntries)
            d.FullPath = "";

        // Entries not reachable from the root keep the empty path set just above.
        _root!.FullPath = _root.Name + "/"; // RootEntry

        if (_root.ChildSid != -1)
            walkChildren(_root, _root.ChildSid);
    }

    private byte[]? ReadStreamContent(CfbDirEntry e)
    {
        if (e.Type != CfbDirEntryType.Stream) return null;
        if (e.Size == 0) return Array.Empty<byte>();

        // With a 4096 cutoff, a 4095-byte stream comes from the mini stream and a 4096-byte one
        // from regular sectors.
        byte[] raw = e.Size < _minStreamCutoff
            ? ReadChainToBuffer(e.StartSector, useMiniStream: true)
            : ReadChainToBuffer(e.StartSector, useMiniStream: false);

        // cắt đúng kích thước nếu chunk dư
        if ((ulong)raw.LongLength > e.Size)
        {
            // Chains come back in whole sectors: a 100-byte mini stream spans two 64-byte mini
            // sectors (128 bytes), trimmed here to 100. A result shorter than Size is returned as
            // is.
            var cut = new byte[(int)e.Size];
            Buffer.BlockCopy(raw, 0, cut, 0, (int)e.Size);
            return cut;
        }
        return raw;
    }

    /// <summary>
    /// BitConverter uses the machine's byte order, while the format stores these fields
    /// little-endian.
    /// </summary>
    private ushort ReadUInt16(int off) => BitConverter.ToUInt16(_buf, off);
    private uint ReadUInt32(int off) => BitConverter.ToUInt32(_buf, off);

    // ================= Tiện ích truy xuất theo format phổ biến ==================
    public Ole10NativeData? TryExtractOle10Native()
    {
        var root = _dirEntries.FirstOrDefault(d =>
            d.Type == CfbDirEntryType.Stream &&
            d.Name.TrimStart('\u0001').Equals("Ole10Native", StringComparison.OrdinalIgnoreCase));

        if (root == null) return null;

        var raw = ReadStreamContent(root);
        if (raw == null) return null;

        return ParseOle10Native(raw);
    }

    public CompObjInfo? TryReadCompObj()
    {
        var root = _dirEntries.FirstOrDefault(d =>
            d.Type == CfbDirEntryType.Stream &&
            d.Name.Equals("\u0001CompObj", StringComparison.Ordinal));
        if (root == null) return null;

        var raw = ReadStreamContent(root);
        if (raw == null) return null;

        return ParseCompObj(raw);
    }

    /* ===============================  Entries structs  =============================== */
    private class CfbDirEntry
    {
        public string Name = "";
        public CfbDirEntryType Type;
        public int Color;
        public int LeftSiblingSid;
        public int RightSiblingSid;
        public int ChildSid;

        public Guid Clsid;
        public uint StateBits;
        public DateTime? CreateTime;
        public DateTime? ModifyTime;

        public uint StartSector;
        public ulong Size;

        // runtime
        public int Sid;
        public string FullPath = "";
    }

    public struct EntryInfo
    {
        public string FullPath;
        public string Name;
        public byte[]? Content; // actual stream data(or null if folder)

        public Guid? Clsid;
        public DateTime? Created;
        public DateTime? Modified;

        public CfbDirEntryType Type;
        public long Size;
    }
}
