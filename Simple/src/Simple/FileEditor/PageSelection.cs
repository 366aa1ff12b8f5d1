using System;
using System.Collections.Generic;

namespace Simple.FileEditor
{
    /// <summary>
    /// One page of a file: the file and its zero-based frame.
    /// </summary>
    [Serializable]
    public class FileFramePair
    {
        public FileFramePair(string fileName, int frame)
        {
            FileName = fileName;
            Frame = frame;
        }

        public string FileName { get; set; }

        public int Frame { get; set; }
    }

    /// <summary>
    /// Selected pages grouped by their file: the file of the first page and the frames chosen in
    /// it, in the order they were picked. It can go on the clipboard.
    /// </summary>
    [Serializable]
    public class PageSelection
    {
        public PageSelection(FileFramePair[] pairs)
        {
            List<int> pages = new List<int>();
            if (pairs != null && pairs.Length > 0)
            {
                SourceFile = pairs[0].FileName;
                foreach (FileFramePair pair in pairs)
                    if (string.Equals(pair.FileName, SourceFile, StringComparison.OrdinalIgnoreCase))
                        pages.Add(pair.Frame);
            }
            Pages = pages.ToArray();
            Items = new List<FileFramePair>(pairs ?? new FileFramePair[0]);
        }

        /// <summary>All the pages selected, of any file.</summary>
        public List<FileFramePair> Items { get; set; }

        public string SourceFile { get; set; }

        public int[] Pages { get; set; }
    }
}
