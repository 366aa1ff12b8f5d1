using System;
using System.Collections.Generic;
using System.Linq;
using Atalasoft.Imaging;
using Atalasoft.Imaging.WinControls;
using Simple.FileEditor;

namespace Simple.ImageEdit
{
    /// <summary>
    /// What is selected in the viewer's thumbnail views (a folder's files, or a file's pages),
    /// and selecting thumbnails.
    /// </summary>
    public static class ThumbnailEdit
    {
        private static readonly int[] StandardResolutions = { 72, 96, 100, 150, 200, 240, 300, 400, 600, 1200 };

        /// <summary>The files of the selected thumbnails, each once, in selection order.</summary>
        public static string[] GetSelectedFiles(ThumbnailView view)
        {
            if (view == null)
                return new string[0];
            return view.SelectedItems.Cast<Thumbnail>().Select(t => t.FilePath).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        }

        /// <summary>The selected pages (file and 0-based frame) in selection order; null when none is selected.</summary>
        public static FileFramePair[] GetSelectedPages(ThumbnailView view)
        {
            if (view == null || view.SelectedItems.Count == 0)
                return null;
            return view.SelectedItems.Cast<Thumbnail>().Select(t => new FileFramePair(t.FilePath, t.FrameIndex)).ToArray();
        }

        /// <summary>The positions of the selected thumbnails, in ascending order.</summary>
        public static int[] GetSelectedIndices(ThumbnailView view)
        {
            if (view == null)
                return new int[0];
            return view.SelectedIndices.Cast<int>().OrderBy(i => i).ToArray();
        }

        /// <summary>Selects the thumbnails at the positions given (others are deselected); positions out of range are skipped; null changes nothing.</summary>
        public static void SelectThumbnails(int[] indices, ThumbnailView view)
        {
            if (indices == null || view == null)
                return;
            view.SelectedItems.Clear();
            foreach (int i in indices.Where(i => i >= 0 && i < view.Items.Count).Distinct())
                view.SelectedItems.Add(view.Items[i]);
        }

        /// <summary>
        /// The selected pages as images, or with <paramref name="wholeFiles"/> every page of each
        /// selected file.
        /// </summary>
        public static ImageCollection SelectedPagesToCollection(ThumbnailView view, bool wholeFiles)
        {
            ImageCollection images = new ImageCollection();
            IEnumerable<FileFramePair> pages = wholeFiles
                ? GetSelectedFiles(view).SelectMany(f => Enumerable.Range(0, Atalasoft.Imaging.Codec.RegisteredDecoders.GetImageInfo(f).FrameCount).Select(p => new FileFramePair(f, p)))
                : GetSelectedPages(view) ?? new FileFramePair[0];
            foreach (FileFramePair page in pages)
                images.Add(new AtalaImage(page.FileName, page.Frame, null));
            return images;
        }

        /// <summary>
        /// A resolution as shown to the user: one within 1% of a standard resolution (e.g. 299 or
        /// 301 from a scanner, 71.9 from a PDF page) is shown as that standard resolution.
        /// </summary>
        public static int ConvertRes(int resolution)
        {
            foreach (int standard in StandardResolutions)
                if (Math.Abs(resolution - standard) * 100 <= standard)
                    return standard;
            return resolution;
        }
    }
}
