namespace SpellChecker
{
    /// <summary>
    /// Control and space characters that Word puts into a document's text and that the
    /// tokenizer treats as spaces or sentence breaks.
    /// </summary>
    public static class SpecialCharacterMapper
    {
        public const char NoBreakSpace = '\u00A0';
        public const char VT = '\u000B';
        public const char FF = '\u000C';
        public const char BEL = '\u0007';
    }
}
