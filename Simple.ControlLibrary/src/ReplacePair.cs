namespace Simple.ControlLibrary
{
    /// <summary>
    /// One OCR text fix: text to find and what replaces it (an item of OCR_REPLACE_LIST).
    /// </summary>
    public class ReplacePair
    {
        public string findValue { get; set; }

        public string replaceValue { get; set; }

        public ReplacePair()
        {
        }

        public ReplacePair(string find, string replace)
        {
            findValue = find;
            replaceValue = replace;
        }

        /// <summary>
        /// A pair written as one text, <c>find=replace</c> (the older OCR_REPLACE settings); the
        /// first '=' divides them, and text without one is found and removed.
        /// </summary>
        public ReplacePair(string pair)
        {
            pair = pair ?? string.Empty;
            int divide = pair.IndexOf('=');
            findValue = divide < 0 ? pair : pair.Substring(0, divide);
            replaceValue = divide < 0 ? string.Empty : pair.Substring(divide + 1);
        }

        public override string ToString()
        {
            return findValue + " = " + replaceValue;
        }
    }
}
