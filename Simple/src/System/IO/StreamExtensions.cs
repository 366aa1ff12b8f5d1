using System.Text;

namespace System.IO
{
    /// <summary>
    /// Extension methods for <see cref="System.IO.MemoryStream"/> and <see cref="System.String"/>.
    /// </summary>
    internal static class MemoryStreamExtensions
    {
        /// <summary>
        /// Returns the <see cref="MemoryStream"/>'s contents as a string using the specified <see cref="Encoding"/>.
        /// </summary>
        /// <param name="ms">A <see cref="MemoryStream"/>.</param>
        /// <param name="encoding">An <see cref="Encoding"/> applied to the <see cref="MemoryStream"/>'s contents. Passing null will resolve to <c>System.Text.Encoding.Unicode</c>.</param>
        public static string AsString(this MemoryStream ms, Encoding encoding = null)
        {
            if (encoding == null)
            {
                encoding = Encoding.Unicode;
            }
            // ToArray takes the whole buffer whatever the current position is.
            return encoding.GetString(ms.ToArray());
        }
        /// <summary>
        /// Sets a <see cref="MemoryStream"/>'s contents to the specified string using the specified <see cref="Encoding"/>.
        /// </summary>
        /// <param name="ms">A <see cref="MemoryStream"/>.</param>
        /// <param name="inputString">An input string.</param>
        /// <param name="encoding">An <see cref="Encoding"/> applied to the <see cref="MemoryStream"/>'s contents. Passing null will resolve to <c>System.Text.Encoding.Unicode</c>.</param>
        public static void FromString(this MemoryStream ms, string inputString, Encoding encoding = null)
        {
            if (encoding == null)
            {
                encoding = Encoding.Unicode;
            }
            var ba = encoding.GetBytes(inputString);
            ms.SetLength(0);
            ms.Write(ba, 0, ba.Length);
            // Rewound so the next reader starts at the written text, not after it.
            ms.Position = 0;
        }
    }

    /// <summary>
    /// Extension methods for <see cref="System.IO.Stream"/>.
    /// </summary>
    internal static class StreamExtensions
    {
        /// <summary>
        /// Returns the <see cref="Stream"/>'s contents as a string using the specified <see cref="Encoding"/>.
        /// </summary>
        /// <param name="s">A <see cref="Stream"/>.</param>
        /// <param name="encoding">An <see cref="Encoding"/> applied to the <see cref="Stream"/>'s contents. Passing null will resolve to <c>System.Text.Encoding.Unicode</c>.</param>
        public static string AsString(this Stream s, Encoding encoding = null)
        {
            using (var ms = new MemoryStream())
            {
                // CopyTo starts at the current position, so a stream already read partway yields
                // only its remainder. The stream must be seekable for the reset below.
                s.CopyTo(ms);
                s.Position = 0;
                return ms.AsString(encoding);
            }
        }
    }
}
