/*
 * Parses a binary MTEF equation stream held in a byte array into a tree of typed record objects.
 * The MtefReader constructor runs the whole parse at once. Parse may skip a 28-byte header and
 * then reads the version. For version 5 and later it reads the header fields, then top-level
 * records until an END tag or the end of data. ReadRecord reads one tag byte and hands off to a
 * per-tag reader; container records (LINE, TMPL, PILE, MATRIX, and characters with embellishments)
 * recurse through ReadRecordList, which shares the _depth counter to cap nesting. All readers
 * share one cursor, _pos, and the pending-nibble state, so fields must be read in exactly the
 * order the code gives; one wrong field length shifts every later read.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Xml.Linq;

namespace WebSite
{
    /// <summary>
    /// Base class for all MTEF records (defined in MTEF Table of Contents, Appendix 0, page 56)
    /// </summary>
    public abstract class Record
    {
        /// <summary>
        /// Set once at construction from each subclass's fixed tag, except SimpleRecord and
        /// FutureRecord, which pass on the tag they were read with.
        /// </summary>
        public Tag Tag { get; init; }
        /// <summary>
        /// Raw option byte as read from the stream; readers test single bits of it with
        /// IsBitEnabled or a mask. Readers that read no option byte (SIZE, COLOR, RULER,
        /// FONT_STYLE_DEF, ENCODING_DEF) leave it at 0.
        /// </summary>
        public byte Options { get; set; }

        protected Record(Tag tag)
        {
            Tag = tag;
        }
    }

    /// <summary>
    /// ENCODING_DEF - Specifies the character encoding (page 48-49)
    /// </summary>
    public sealed class EncodingDefRecord : Record
    {
        public string EncodingName { get; set; } = "";

        public EncodingDefRecord() : base(Tag.ENCODING_DEF) { }
    }

    /// <summary>
    /// Generic record that stores the tag name and the nested child records.
    /// </summary>
    public sealed class SimpleRecord : Record
    {
        /// <summary>
        /// Fixed at construction from Tag.ToString(), so it is the enum member name of the tag
        /// passed in.
        /// </summary>
        public string TypeName { get; }
        /// <summary>
        /// ReadSimpleRecord reads no payload after the tag, so records produced by MtefReader keep
        /// this list empty; it is null only if a caller assigns null.
        /// </summary>
        public List<Record> ObjectLists { get; set; } = new();

        public SimpleRecord(Tag type) : base(type)
        {
            TypeName = type.ToString();
        }

        /// <summary>
        /// Returns a new list holding the children whose Tag is in types, in their original order.
        /// With no types given, or a null or empty ObjectLists, the result is an empty list; adding
        /// to or removing from the returned list leaves ObjectLists unchanged.
        /// </summary>
        public List<Record> FilterByTypes(params Tag[] types)
        {
            // A null list makes this comparison false (null is not equal to 0), so null falls
            // through to the ?? fallback below instead of returning here.
            if (ObjectLists?.Count == 0)
                return new List<Record>();

            // A set gives constant-time lookups and ignores tags repeated in the arguments.
            var typeSet = new HashSet<Tag>(types);
            return ObjectLists?.FindAll(r => typeSet.Contains(r.Tag)) ?? new List<Record>();
        }
    }

    /// <summary>
    /// END - Marks the end of a record list (page 52)
    /// </summary>
    public sealed class EndRecord : Record
    {
        public EndRecord() : base(Tag.END) { }
    }

    /// <summary>
    /// Position adjustment (nudge) specifying horizontal and vertical offset (page 22, Table 6.1)
    /// </summary>
    public sealed class Nudge
    {
        public short X { get; }
        public short Y { get; }

        public Nudge(short x, short y)
        {
            X = x;
            Y = y;
        }
    }

    /// <summary>
    /// LINE - Single line of splines (page 32)
    /// </summary>
    public sealed class LineRecord : Record
    {
        /// <summary>
        /// Null unless option bit 3 was set and nudge bytes were read.
        /// </summary>
        public Nudge? Nudge { get; set; }
        /// <summary>
        /// Set only when option bit 2 is set.
        /// </summary>
        public byte? LineSpacing { get; set; }
        /// <summary>
        /// Read inline, with no tag byte, when option bit 1 is set.
        /// </summary>
        public RulerRecord? Ruler { get; set; }
        /// <summary>
        /// Stays empty when option bit 0 is set, because no child list is read then.
        /// </summary>
        public List<Record> Children { get; set; } = new();

        public LineRecord() : base(Tag.LINE) { }
    }

    /// <summary>
    /// CHAR - Character data (page 35)
    /// </summary>
    public sealed class CharRecord : Record
    {
        public Nudge? Nudge { get; set; }
        /// <summary>
        /// Holds only the EMBELL records from the list read when option bit 0 is set; null
        /// otherwise.
        /// </summary>
        public List<EmbellRecord>? EmbellishmentList { get; set; }
        public short Typeface { get; set; }
        public short Type { get; set; }
        /// <summary>
        /// Left at 0 when option bit 5 is set, because the 16-bit character value is absent then.
        /// </summary>
        public ushort Character { get; set; }
        /// <summary>
        /// A one-byte value for option bit 2 or a two-byte value for bit 4; when both bits are set
        /// the two-byte value, read second, wins.
        /// </summary>
        public ushort? FontPosition { get; set; }
        /// <summary>
        /// Derived from Typeface rather than read: Text for typefaces 1, 9 and 10, Symbol for every
        /// other value.
        /// </summary>
        public CharacterMode CharacterMode { get; set; }

        public CharRecord() : base(Tag.CHAR) { }
    }

    /// <summary>
    /// TMPL - Template (page 37)
    /// </summary>
    public sealed class TmplRecord : Record
    {
        public Nudge? Nudge { get; set; }
        public byte Selector { get; set; }
        public byte Variation { get; set; }
        /// <summary>
        /// Holds the third template byte, or, when a second byte follows, the combined value cut to
        /// eight bits (see ReadTmplRecord).
        /// </summary>
        public byte TemplateOptions { get; set; }
        public List<Record> Children { get; set; } = new();

        public TmplRecord() : base(Tag.TMPL) { }
    }

    /// <summary>
    /// PILE - Stacked pile of splines (page 40)
    /// </summary>
    public sealed class PileRecord : Record
    {
        public Nudge? Nudge { get; set; }
        public byte HAlign { get; set; }
        public byte VAlign { get; set; }
        public RulerRecord? Ruler { get; set; }
        public List<Record> Children { get; set; } = new();

        public PileRecord() : base(Tag.PILE) { }
    }

    /// <summary>
    /// MATRIX - Matrix (page 42)
    /// </summary>
    public sealed class MatrixRecord : Record
    {
        public Nudge? Nudge { get; set; }
        public byte HJust { get; set; }
        public byte VJust { get; set; }
        public byte VAlign { get; set; }
        public byte Rows { get; set; }
        public byte Cols { get; set; }
        public byte RowPartition { get; set; }
        public byte ColPartition { get; set; }
        /// <summary>
        /// One 2-bit spacing code per row, decoded by Read2BitArray.
        /// </summary>
        public List<byte> RowSpacing { get; set; } = new();
        public List<byte> ColSpacing { get; set; } = new();
        public List<Record> Children { get; set; } = new();

        public MatrixRecord() : base(Tag.MATRIX) { }
    }

    /// <summary>
    /// EMBELL - Embellishment (page 46)
    /// </summary>
    public sealed class EmbellRecord : Record
    {
        public Nudge? Nudge { get; set; }
        public byte EmbellCode { get; set; }
        /// <summary>
        /// ReadEmbellRecord reads no child list, so this stays empty for parsed records.
        /// </summary>
        public List<Record> Children { get; set; } = new();

        public EmbellRecord() : base(Tag.EMBELL) { }
    }

    /// <summary>
    /// Tab stop within a ruler (page 51)
    /// </summary>
    public sealed class TabStop
    {
        public byte Kind { get; set; }
        /// <summary>
        /// Read as a 16-bit little-endian value after the one-byte Kind.
        /// </summary>
        public ushort Pos { get; set; }

        public TabStop(byte kind, ushort pos)
        {
            Kind = kind;
            Pos = pos;
        }
    }

    /// <summary>
    /// RULER - List of tab stops (page 51)
    /// </summary>
    public sealed class RulerRecord : Record
    {
        public List<TabStop> TabStops { get; set; } = new();

        public RulerRecord() : base(Tag.RULER) { }
    }

    /// <summary>
    /// FONT_STYLE_DEF - Font style definition (page 44)
    /// </summary>
    public sealed class FontStyleDefRecord : Record
    {
        public ushort FontDefIndex { get; set; }
        public byte CharacterStyle { get; set; }

        public FontStyleDefRecord() : base(Tag.FONT_STYLE_DEF) { }
    }

    /// <summary>
    /// SIZE - Font and dimension size instructions (page 50)
    /// </summary>
    public sealed class SizeRecord : Record
    {
        /// <summary>
        /// SizeSelect decides which other fields are filled: 101 sets only SizePoint, while 100 and
        /// every other value set LSize and DSize.
        /// </summary>
        public short? SizeSelect { get; set; }
        public short? SizePoint { get; set; }
        public short? LSize { get; set; }
        /// <summary>
        /// A double only because it comes from Math.Floor; the parsed values are whole numbers.
        /// </summary>
        public double? DSize { get; set; }

        public SizeRecord() : base(Tag.SIZE) { }
    }

    /// <summary>
    /// COLOR - Color instruction (page 48)
    /// </summary>
    public sealed class ColorRecord : Record
    {
        public ushort ColorDefIndex { get; set; }

        public ColorRecord() : base(Tag.COLOR) { }
    }

    /// <summary>
    /// COLOR_DEF - Color definition (page 48)
    /// </summary>
    public sealed class ColorDefRecord : Record
    {
        /// <summary>
        /// Either C, M, Y and K or R, G and B are filled, depending on option bit 0; the other
        /// group stays null.
        /// </summary>
        public ushort? C { get; set; }
        public ushort? M { get; set; }
        public ushort? Y { get; set; }
        public ushort? K { get; set; }
        public ushort? R { get; set; }
        public ushort? G { get; set; }
        public ushort? B { get; set; }
        public string? Name { get; set; }

        public ColorDefRecord() : base(Tag.COLOR_DEF) { }
    }

    /// <summary>
    /// FONT_DEF - Typeface (font name) definition (page 47)
    /// </summary>
    public sealed class FontDefRecord : Record
    {
        public ushort Index { get; set; }
        public string Name { get; set; } = "";

        public FontDefRecord() : base(Tag.FONT_DEF) { }
    }

    /// <summary>
    /// Dimension item used within EQN_PREFS (page 49)
    /// </summary>
    public sealed class DimensionItem
    {
        public byte Unit { get; set; }
        /// <summary>
        /// Nibble values read up to, but not including, the 0x0F terminator; may be empty.
        /// </summary>
        public List<byte> Values { get; set; } = new();

        public DimensionItem(byte unit)
        {
            Unit = unit;
        }
    }

    /// <summary>
    /// Font map entry used in EQN_PREFS (page 50)
    /// </summary>
    public sealed class FontMapItem
    {
        public ushort FontDefIndex { get; set; }
        /// <summary>
        /// Null when FontDefIndex is 0, because no style byte follows a zero index.
        /// </summary>
        public byte? CharStyle { get; set; }

        public FontMapItem(ushort idx)
        {
            FontDefIndex = idx;
        }
    }

    /// <summary>
    /// EQN_PREFS - Equation user preferences (page 49)
    /// </summary>
    public sealed class EqnPrefsRecord : Record
    {
        public List<DimensionItem> Sizes { get; set; } = new();
        public List<DimensionItem> Spacing { get; set; } = new();
        public List<FontMapItem> FontMaps { get; set; } = new();

        public EqnPrefsRecord() : base(Tag.EQN_PREFS) { }
    }

    /// <summary>
    /// TEXT - Plain text annotation or comment (page 57)
    /// </summary>
    public sealed class TextRecord : Record
    {
        public string Text { get; set; } = "";

        public TextRecord() : base(Tag.TEXT) { }
    }

    /// <summary>
    /// LATEX - LaTeX formula definition or intent (page 57)
    /// </summary>
    public sealed class LatexRecord : Record
    {
        public string Name { get; set; } = "";
        public string Text { get; set; } = "";

        public LatexRecord() : base(Tag.LATEX) { }
    }

    /// <summary>
    /// Generic record for future/unknown tags (100-255, page 57)
    /// </summary>
    public sealed class FutureRecord : Record
    {
        /// <summary>
        /// Raw bytes after the length byte, 0 to 255 of them, kept undecoded.
        /// </summary>
        public byte[] Payload { get; set; } = Array.Empty<byte>();

        public FutureRecord(Tag tag) : base(tag) { }
    }

    /// <summary>
    /// Binary MTEF reader working directly on a byte array (page 21, Table 5.1)
    /// </summary>
    public sealed class MtefReader
    {
        /// <summary>
        /// The caller's array is kept by reference, not copied.
        /// </summary>
        private readonly byte[] _data;
        /// <summary>
        /// Single read cursor shared by every reader method; each read moves it past the bytes
        /// consumed.
        /// </summary>
        private int _pos;
        private int _depth; // recursion guard — see MaxRecordDepth
        /// <summary>
        /// Low nibble of the last byte split by ReadNibble, waiting to be returned. Byte reads
        /// ignore it, so it must be cleared before the data goes back to whole bytes.
        /// </summary>
        private byte? _remainingNibble;

        /// <summary>
        /// Header properties are filled by Parse during construction; for a version below 5 only
        /// MtefVersion is set and the rest keep their defaults.
        /// </summary>
        public byte MtefVersion { get; private set; }
        public byte Platform { get; private set; }
        public byte Product { get; private set; }
        public byte ProductVersion { get; private set; }
        public byte ProductSubversion { get; private set; }
        public string Generator { get; private set; } = "";
        public byte EquationOptions { get; private set; }
        /// <summary>
        /// Top-level records in stream order, without the closing END.
        /// </summary>
        public List<Record> Records { get; private set; } = new();

        /// <summary>
        /// Parsing runs here, so a malformed stream makes the constructor throw and no reader
        /// object is returned.
        /// </summary>
        public MtefReader(byte[] data)
        {
            _data = data ?? throw new ArgumentNullException(nameof(data));
            _pos  = 0;
            _remainingNibble = null;
            Parse();
        }

        #region Low-level Reading

        /// <summary>
        /// Returns a fresh copy of the next count bytes and advances _pos. The bounds check runs
        /// before any change, so a failed read leaves _pos where it was. A count of 0 returns an
        /// empty array.
        /// </summary>
        private byte[] ReadBytes(int count)
        {
            if (_pos + count > _data.Length)
                throw new System.IO.EndOfStreamException($"Attempted to read {count} bytes at position {_pos}, but only {_data.Length - _pos} bytes remaining");
            
            var result = new byte[count];
            Array.Copy(_data, _pos, result, 0, count);
            _pos += count;
            return result;
        }

        private byte ReadByte() => ReadBytes(1)[0];

        private ushort ReadUInt16LE()
        {
            var bytes = ReadBytes(2);
            // Little-endian: the first byte is the low half, so bytes 0x34 0x12 give 0x1234.
            return (ushort)(bytes[0] | (bytes[1] << 8));
        }

        private short ReadInt16LE()
        {
            var bytes = ReadBytes(2);
            // Same assembly as ReadUInt16LE; the cast to short turns values of 0x8000 and above
            // negative, e.g. 0xFF 0xFF gives -1.
            return (short)(bytes[0] | (bytes[1] << 8));
        }

        /// <summary>
        /// Compact signed form: either one byte biased by 128, or the escape byte 0xFF followed by
        /// a full 16-bit value. For example 0x81 gives 1, 0x00 gives -128 and 0xFE gives 126, so
        /// values of 127 and above need the escape.
        /// </summary>
        private short ReadSignedInteger()
        {
            byte b = ReadByte();
            if (b == 0xFF) return ReadInt16LE();
            return (short)(b - 128);
        }

        /// <summary>
        /// Unsigned counterpart: bytes 0 to 254 are the value itself, and 0xFF escapes to a
        /// following 16-bit value.
        /// </summary>
        private ushort ReadUnsignedInteger()
        {
            byte b = ReadByte();
            if (b == 0xFF) return ReadUInt16LE();
            return b;
        }

        /// <summary>
        /// Read a nibble (4 bits) from the stream (page 22)
        /// </summary>
        private byte ReadNibble()
        {
            // Nibbles come high half first: byte 0xA3 yields 0xA now and leaves 0x3 pending for
            // the next call, which then reads no byte.
            if (_remainingNibble == null)
            {
                byte b = ReadByte();
                _remainingNibble = (byte)(b & 0x0F);
                return (byte)((b & 0xF0) >> 4);
            }
            
            byte nibble = _remainingNibble.Value;
            _remainingNibble = null;
            return nibble;
        }

        /// <summary>
        /// Clear nibble continuation state (called when switching between byte and nibble reads)
        /// </summary>
        private void ClearNibbleState()
        {
            // Drops any pending low nibble, so the next nibble read starts on a fresh byte.
            _remainingNibble = null;
        }

        /// <summary>
        /// Read a null-terminated string (C-string)
        /// </summary>
        private string ReadCString()
        {
            var sb = new StringBuilder();
            byte b;
            // Each byte becomes one char with the same code (0 to 255); no multi-byte decoding is
            // done. The zero terminator is consumed but not added, and a missing terminator ends
            // in EndOfStreamException from ReadBytes.
            while ((b = ReadByte()) != 0)
            {
                sb.Append((char)b);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Read a nudge (position adjustment) from two signed integers (page 22)
        /// </summary>
        private Nudge ReadNudge()
        {
            // Two biased bytes give the offsets directly, e.g. 0x82 0x7F gives (2, -1). If both
            // bytes are 0x80, they act instead as an escape meaning two 16-bit little-endian
            // values follow, so a (0, 0) nudge cannot be written in the short form.
            byte b1 = ReadByte();
            byte b2 = ReadByte();

            if (b1 == 0x80 && b2 == 0x80)
            {
                short x = ReadInt16LE();
                short y = ReadInt16LE();
                return new Nudge(x, y);
            }

            return new Nudge((short)(b1 - 128), (short)(b2 - 128));
        }

        #endregion

        #region Array Reading Helpers

        /// <summary>
        /// Read array of 2-bit values (used in MATRIX row/col spacing, page 44)
        /// </summary>
        private List<byte> Read2BitArray(int count)
        {
            // Consumes ceil(count / 4) bytes for the values, e.g. count 5 reads two bytes and uses
            // only the top two bits of the second.
            var result = new List<byte>();
            int countRead = 0;
            
            while (countRead < count)
            {
                byte byte_val = ReadByte();
                
                // Extract 4 2-bit values per byte (MSB first)
                result.Add((byte)((byte_val >> 6) & 0x03));
                countRead++;
                // Each further slot is taken only while values are still wanted, so unused low
                // bits of the last byte are skipped.
                if (countRead < count)
                {
                    result.Add((byte)((byte_val >> 4) & 0x03));
                    countRead++;
                }
                if (countRead < count)
                {
                    result.Add((byte)((byte_val >> 2) & 0x03));
                    countRead++;
                }
                if (countRead < count)
                {
                    result.Add((byte)(byte_val & 0x03));
                    countRead++;
                }
            }
            
            // When count is a multiple of four, zero included, one more byte is read and
            // discarded; count 4 therefore consumes two bytes and count 0 one.
            if (count % 4 == 0)
                ReadByte();
            
            return result;
        }

        /// <summary>
        /// Read dimension array (EQN_PREFS records, page 49)
        /// </summary>
        private List<DimensionItem> ReadDimensionArray()
        {
            // Layout per item is one unit nibble, then value nibbles up to 0x0F. Items run
            // straight on from one another inside bytes: after a count byte of 1, the bytes 0x21
            // 0x5F give unit 2 with values 1 and 5.
            var items = new List<DimensionItem>();
            
            // Whole byte read before any nibble, allowing 0 to 255 items.
            byte count = ReadByte();
            for (int i = 0; i < count; i++)
            {
                var item = new DimensionItem(ReadNibble());
                byte nibbleVal;
                while ((nibbleVal = ReadNibble()) != 0x0F)
                {
                    item.Values.Add(nibbleVal);
                }
                items.Add(item);
            }
            
            // Discards an unread low nibble of the last byte, so the next field (the second
            // dimension array or the font map count) starts on a byte boundary.
            ClearNibbleState();
            return items;
        }

        #endregion

        #region Record Parsing

        /// <summary>
        /// Reads one tag byte and hands the rest of the record to the matching reader. Running out
        /// of data counts as END, so an unterminated list or stream ends quietly instead of
        /// throwing.
        /// </summary>
        private Record? ReadRecord()
        {
            if (_pos >= _data.Length)
                return new EndRecord();

            byte tagByte = ReadByte();
            // The cast accepts any byte, including values with no named Tag member; the switch
            // below sorts them.
            Tag tag = (Tag)tagByte;

            try
            {
                // FULL, SUB, SUB2, SYM and SUBSYM carry no data past the tag. A byte with no case
                // here becomes a FutureRecord if it is 0x64 (100) or higher, and throws
                // NotSupportedException below that.
                return tag switch
                {
                    Tag.END => new EndRecord(),
                    Tag.LINE => ReadLineRecord(),
                    Tag.CHAR => ReadCharRecord(),
                    Tag.TMPL => ReadTmplRecord(),
                    Tag.PILE => ReadPileRecord(),
                    Tag.MATRIX => ReadMatrixRecord(),
                    Tag.EMBELL => ReadEmbellRecord(),
                    Tag.RULER => ReadRulerRecord(),
                    Tag.FONT_STYLE_DEF => ReadFontStyleDefRecord(),
                    Tag.SIZE => ReadSizeRecord(),
                    Tag.FULL => ReadSimpleRecord(tag),
                    Tag.SUB => ReadSimpleRecord(tag),
                    Tag.SUB2 => ReadSimpleRecord(tag),
                    Tag.SYM => ReadSimpleRecord(tag),
                    Tag.SUBSYM => ReadSimpleRecord(tag),
                    Tag.COLOR => ReadColorRecord(),
                    Tag.COLOR_DEF => ReadColorDefRecord(),
                    Tag.FONT_DEF => ReadFontDefRecord(),
                    Tag.EQN_PREFS => ReadEqnPrefsRecord(),
                    Tag.ENCODING_DEF => ReadEncodingDefRecord(),
                    Tag.TEXT => ReadTextRecord(),
                    Tag.LATEX => ReadLatexRecord(),
                    _ => tagByte >= 0x64 ? ReadFutureRecord(tag) : throw new NotSupportedException($"Unsupported tag: {tagByte:X2}")
                };
            }
            catch (Exception ex)
            {
                // Each enclosing ReadRecord call wraps the error again, so a failure deep in
                // nesting gets one prefix per level, with the first exception kept as
                // InnerException. The position is computed from _pos at the time of failure, which
                // equals the tag offset only if nothing after the tag was consumed.
                throw new Exception($"Error reading record at position {_pos - 1} (tag {tagByte:X2}): {ex.Message}", ex);
            }
        }

        /// <summary>
        /// These tags have no payload, so only the tag is recorded and ObjectLists stays empty.
        /// </summary>
        private SimpleRecord ReadSimpleRecord(Tag tag)
        {
            var record = new SimpleRecord(tag);
            
            return record;
        }

        /// <summary>
        /// Recursion budget for nested records (LINE → TMPL → PILE → ...).
        /// Guards against crafted payloads that would otherwise overflow the thread's stack.
        /// </summary>
        private const int MaxRecordDepth = 256;

        /// <summary>
        /// Reads records until END or the end of data and returns them without the END. The guard
        /// tests before incrementing, so calls entered with _depth 0 through 256 pass: 257 nested
        /// lists are allowed and the 258th throws.
        /// </summary>
        private List<Record> ReadRecordList()
        {
            if (_depth > MaxRecordDepth)
                throw new System.InvalidOperationException(
                    $"MTEF nested too deeply (>{MaxRecordDepth}); formula skipped.");

            // try/finally restores the counter even when a nested read throws, so it does not
            // drift across records.
            _depth++;
            try
            {
                var records = new List<Record>();
                Record? r;
                while (!((r = ReadRecord()) is EndRecord))
                {
                    records.Add(r);
                }
                return records;
            }
            finally
            {
                _depth--;
            }
        }

        /// <summary>
        /// Check if a bit at the specified position is enabled (0-indexed from right)
        /// </summary>
        public static bool IsBitEnabled(byte value, int bitPosition)
        {
            // Convert.ToString(value, 2) has no leading zeros, so positions above the highest set
            // bit count as clear. For value 5 the string is "101": bit 0 gives true, bit 1 false,
            // and bit 3 is past the length and gives false.
            string binary = Convert.ToString(value, 2);
            if (bitPosition >= binary.Length)
                return false;
            
            int charIndex = binary.Length - 1 - bitPosition;
            return binary[charIndex] == '1';
        }

        private LineRecord ReadLineRecord()
        {
            var r = new LineRecord();
            // Bits are tested in the order the optional fields appear in the data: nudge (bit 3),
            // line spacing (bit 2), ruler (bit 1). Reordering these checks would misread every
            // later byte.
            r.Options = ReadByte();

            if (IsBitEnabled(r.Options, 3))
                r.Nudge = ReadNudge();
            if (IsBitEnabled(r.Options, 2))
                r.LineSpacing = ReadByte();
            if (IsBitEnabled(r.Options, 1))
                r.Ruler = ReadRulerRecord();
            // Bit 0 set marks a line with no child list; no END is consumed for it, so the caller
            // goes on with the next sibling record.
            if (!IsBitEnabled(r.Options, 0))
                r.Children = ReadRecordList();

            return r;
        }

        private CharRecord ReadCharRecord()
        {
            var r = new CharRecord();
            r.Options = ReadByte();

            if (IsBitEnabled(r.Options, 3))
                r.Nudge = ReadNudge();
            // Typeface is read in every CHAR record, right after the optional nudge.
            r.Typeface = ReadSignedInteger();

            int[] texts = [ 1, 9, 10 ];
            r.CharacterMode = Array.Exists(texts, x => x == r.Typeface) ?
            CharacterMode.Text : CharacterMode.Symbol;
            
            if (!IsBitEnabled(r.Options, 5))
                r.Character = (ushort)ReadInt16LE();
            if (IsBitEnabled(r.Options, 2))
                r.FontPosition = ReadByte();
            // If bits 2 and 4 are both set, both values are read in this order and the 16-bit one
            // overwrites the byte.
            if (IsBitEnabled(r.Options, 4))
                r.FontPosition = (ushort)ReadInt16LE();
            // The embellishments come as a full record list closed by END; see
            // ReadEmbellRecordList.
            if (IsBitEnabled(r.Options, 0))
                r.EmbellishmentList = ReadEmbellRecordList();

            return r;
        }

        private TmplRecord ReadTmplRecord()
        {
            var r = new TmplRecord();
            r.Options = ReadByte();

            // This reader tests mask 0x01 (bit 0) for the nudge, where LINE, CHAR, PILE, MATRIX
            // and EMBELL test bit 3.
            if ((r.Options & 0x01) != 0)
                r.Nudge = ReadNudge();

            r.Selector = ReadByte();
            r.Variation = ReadByte();
            r.TemplateOptions = ReadByte();

            // Values of 0x80 and up pull in a second byte. The sum 256 * next + (first - 128) is
            // cast to byte, which keeps only its low eight bits, so first 0x85 and next 0x02 give
            // 0x205 and then 0x05.
            if (r.TemplateOptions >= 0x80)
                r.TemplateOptions = (byte)((256 * ReadByte()) + (r.TemplateOptions - 128));

            // Template children are always read as a record list, whatever the option bits say.
            r.Children = ReadRecordList();
            return r;
        }

        private PileRecord ReadPileRecord()
        {
            var r = new PileRecord();
            r.Options = ReadByte();

            if (IsBitEnabled(r.Options, 3))
                r.Nudge = ReadNudge();

            // The alignment bytes sit between the optional nudge and the optional ruler, so they
            // must be read before bit 1 is checked.
            r.HAlign = ReadByte();
            r.VAlign = ReadByte();

            if (IsBitEnabled(r.Options, 1))
                r.Ruler = ReadRulerRecord();

            r.Children = ReadRecordList();
            return r;
        }

        private MatrixRecord ReadMatrixRecord()
        {
            var r = new MatrixRecord();
            r.Options = ReadByte();

            if (IsBitEnabled(r.Options, 3))
                r.Nudge = ReadNudge();

            // Bytes come in the order VAlign, HJust, VJust, though the properties are declared
            // HJust first; the assignments follow the byte order.
            r.VAlign = ReadByte();
            r.HJust = ReadByte();
            r.VJust = ReadByte();
            r.Rows = ReadByte();
            r.Cols = ReadByte();

            // Row codes come before column codes, each read through Read2BitArray with its own
            // padding rule.
            r.RowSpacing = Read2BitArray(r.Rows);
            r.ColSpacing = Read2BitArray(r.Cols);

            // Cell contents follow as one flat list; their number is not checked against Rows
            // times Cols.
            r.Children = ReadRecordList();
            return r;
        }

        private List<EmbellRecord> ReadEmbellRecordList()
        {
            var embellishments = new List<EmbellRecord>();
            // The list is read through ReadRecordList, so a character in it that carries its own
            // embellishment list counts towards MaxRecordDepth too.
            foreach (var record in ReadRecordList())
            {
                // Records in the list that are not EMBELL are read fully, including any nesting,
                // and then dropped.
                if (record is EmbellRecord emb)
                    embellishments.Add(emb);
            }
            return embellishments;
        }

        private EmbellRecord ReadEmbellRecord()
        {
            var r = new EmbellRecord();
            r.Options = ReadByte();

            if (IsBitEnabled(r.Options, 3))
                r.Nudge = ReadNudge();

            // Only the code byte follows; an EMBELL record ends here with no child list or END of
            // its own.
            r.EmbellCode = ReadByte();
            return r;
        }

        private RulerRecord ReadRulerRecord()
        {
            var r = new RulerRecord();
            // Rulers have no option byte, so the tab count comes first; LINE and PILE call this
            // directly, with no tag byte before it. Each tab stop takes three bytes (kind, then a
            // 16-bit position), so two stops take seven bytes including the count.
            byte tabCount = ReadByte();
            
            for (int i = 0; i < tabCount; i++)
            {
                var tabKind = ReadByte();
                var tabPos = ReadUInt16LE();
                r.TabStops.Add(new TabStop(tabKind, tabPos));
            }
            
            return r;
        }

        private FontStyleDefRecord ReadFontStyleDefRecord()
        {
            var r = new FontStyleDefRecord();
            // The index uses the compact unsigned form (one byte below 0xFF, otherwise three
            // bytes) and is followed by one style byte.
            r.FontDefIndex = ReadUnsignedInteger();
            r.CharacterStyle = ReadByte();
            return r;
        }

        private SizeRecord ReadSizeRecord()
        {
            var r = new SizeRecord();
            r.SizeSelect = ReadByte();

            if (r.SizeSelect == 101)
            {
                // 101: a 16-bit size follows and is stored negated, e.g. 0x0C 0x00 gives -12.
                r.SizePoint = (short)-ReadUInt16LE();
            }
            else if (r.SizeSelect == 100)
            {
                r.LSize = ReadByte();
                // 100: an LSize byte, then a byte divided by 32 and floored, e.g. 70 gives 2.
                r.DSize = Math.Floor(ReadByte() / 32.0);
            }
            else
            {
                r.LSize = r.SizeSelect;
                // Any other selector is itself LSize, and the next byte minus 4 is DSize, e.g. 2
                // gives -2; the floor has no effect on this whole number.
                r.DSize = Math.Floor(ReadByte() - 4.0);
            }

            return r;
        }

        private ColorRecord ReadColorRecord()
        {
            var r = new ColorRecord();
            // Index into the color definitions, in compact unsigned form.
            r.ColorDefIndex = ReadUnsignedInteger();
            return r;
        }

        private ColorDefRecord ReadColorDefRecord()
        {
            var r = new ColorDefRecord();
            r.Options = ReadByte();

            // Bit 0 chooses four 16-bit CMYK values over three RGB values; bit 2 adds a
            // zero-terminated name after them.
            if (IsBitEnabled(r.Options, 0))
            {
                r.C = ReadUInt16LE();
                r.M = ReadUInt16LE();
                r.Y = ReadUInt16LE();
                r.K = ReadUInt16LE();
            }
            else
            {
                r.R = ReadUInt16LE();
                r.G = ReadUInt16LE();
                r.B = ReadUInt16LE();
            }

            if (IsBitEnabled(r.Options, 2))
                r.Name = ReadCString();

            return r;
        }

        private FontDefRecord ReadFontDefRecord()
        {
            var r = new FontDefRecord();
            // One byte comes before the name; it is kept in Options.
            r.Options = ReadByte();
            r.Name = ReadCString();
            return r;
        }

        private EqnPrefsRecord ReadEqnPrefsRecord()
        {
            var r = new EqnPrefsRecord();
            r.Options = ReadByte();

            // Sizes and spacing are two dimension arrays back to back; ReadDimensionArray clears
            // the nibble state after each, so the second begins on a fresh byte.
            r.Sizes = ReadDimensionArray();
            r.Spacing = ReadDimensionArray();

            byte fontMapCount = ReadByte();
            for (int i = 0; i < fontMapCount; i++)
            {
                // An index of 0 has no style byte after it, so an entry takes 1 to 4 bytes
                // depending on the escape and the style byte.
                ushort fontIdx = ReadUnsignedInteger();
                var fontMap = new FontMapItem(fontIdx);
                
                if (fontIdx > 0)
                    fontMap.CharStyle = ReadByte();
                
                r.FontMaps.Add(fontMap);
            }

            return r;
        }

        private EncodingDefRecord ReadEncodingDefRecord()
        {
            var r = new EncodingDefRecord();
            // ENCODING_DEF has no option byte; the name starts right after the tag.
            r.EncodingName = ReadCString();
            return r;
        }

        private TextRecord ReadTextRecord()
        {
            var r = new TextRecord();
            r.Options = ReadByte();
            r.Text = ReadCString();
            return r;
        }

        private LatexRecord ReadLatexRecord()
        {
            var r = new LatexRecord();
            r.Options = ReadByte();
            // Two zero-terminated strings in a row: the name first, then the text.
            r.Name = ReadCString();
            r.Text = ReadCString();
            return r;
        }

        private FutureRecord ReadFutureRecord(Tag tag)
        {
            var r = new FutureRecord(tag);
            // The single length byte caps the payload at 255 bytes; a length of 0 gives an empty
            // payload, and the next byte starts a new record.
            byte length = ReadByte();
            r.Payload = ReadBytes(length);
            return r;
        }

        #endregion

        #region Main Parser

        private void Parse()
        {
            // If the data is longer than 28 bytes and its first little-endian 16-bit value is 28,
            // the first 28 bytes are skipped as a header; anything else is parsed from offset 0.
            if (_data.Length > 28 && (_data[0] | (_data[1] << 8)) == 28)
            {
                _pos = 28; // skip 28-byte OLE2 ObjectHeader
            }

            MtefVersion = ReadByte();

            // Versions below 5 stop after the version byte, leaving Records empty and the other
            // header fields at their defaults.
            if (MtefVersion >= 5)
            {
                Platform = ReadByte();
                Product = ReadByte();
                ProductVersion = ReadByte();
                ProductSubversion = ReadByte();
                // Generator is a zero-terminated string between the product bytes and the equation
                // option byte.
                Generator = ReadCString();
                EquationOptions = ReadByte();

                // Parse all top-level records
                Records = new List<Record>();
                Record? record;
                // The loop stops at END or at the end of data. ReadRecord also returns END at the
                // end of data, so a stream with no final END still parses. Bytes after a top-level
                // END are left unread.
                while (_pos < _data.Length && !((record = ReadRecord()) is EndRecord))
                {
                    Records.Add(record);
                }
            }
        }

        #endregion
    }
}
