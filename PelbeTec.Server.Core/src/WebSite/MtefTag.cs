namespace WebSite
{
    /// <summary>MTEF 5 record tags; values of 100 and above are FUTURE records.</summary>
    public enum Tag : byte
    {
        END = 0, LINE = 1, CHAR = 2, TMPL = 3, PILE = 4, MATRIX = 5, EMBELL = 6, RULER = 7,
        FONT_STYLE_DEF = 8, SIZE = 9, FULL = 10, SUB = 11, SUB2 = 12, SYM = 13, SUBSYM = 14,
        COLOR = 15, COLOR_DEF = 16, FONT_DEF = 17, EQN_PREFS = 18, ENCODING_DEF = 19,
        // Not in the MTEF 5 spec; the next free values.
        TEXT = 20, LATEX = 21,
    }

    /// <summary>Whether a CHAR record's typeface is a text style or a maths symbol style.</summary>
    public enum CharacterMode { Text, Symbol }
}
