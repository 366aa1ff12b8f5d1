using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;

namespace Simple.ControlLibrary
{
    /// <summary>
    /// The viewer's workspace: it holds the viewer's panes (its Content, a panel of them).
    /// </summary>
    public class ImageEditor : UserControl
    {
        /// <summary>
        /// Arranges the panes as the named layout has them. The "default" layout shows every pane;
        /// other names are not known here and change nothing.
        /// </summary>
        public void LoadLayout(string layoutName)
        {
            Panel panes = Content as Panel;
            if (panes == null || !string.Equals(layoutName, "default", StringComparison.OrdinalIgnoreCase)) return;
            foreach (UIElement pane in panes.Children) pane.Visibility = Visibility.Visible;
        }
    }

    /// <summary>
    /// The viewer's ribbon. EnableAllFeatures is set by the host once its licence allows the full
    /// version; until then the paid features stay locked.
    /// </summary>
    public class RibbonMenu : ContentControl
    {
        public bool EnableAllFeatures { get; set; }
    }

    /// <summary>
    /// A folder tree: the drives at the top, each folder's subfolders listed when it is expanded.
    /// </summary>
    public class FolderBrowser : TreeView
    {
        public FolderBrowser()
        {
            foreach (DriveInfo drive in DriveInfo.GetDrives()) Items.Add(FolderItem(drive.Name, drive.Name));
        }

        /// <summary>The path of the selected folder; empty when none is selected.</summary>
        public string SelectedFolder
        {
            get { TreeViewItem item = SelectedItem as TreeViewItem; return item == null ? string.Empty : (string)item.Tag; }
        }

        /// <summary>Lists the selected folder's subfolders again.</summary>
        public void RefreshFolder()
        {
            TreeViewItem item = SelectedItem as TreeViewItem;
            if (item != null) FillFolder(item);
        }

        /// <summary>Expands the tree down to <paramref name="folder"/> and selects it.</summary>
        public void ExpandToFolder(string folder)
        {
            ItemsControl level = this;
            TreeViewItem found = null;
            foreach (TreeViewItem item in level.Items)
            {
                string path = (string)item.Tag;
                if (folder.StartsWith(path, StringComparison.OrdinalIgnoreCase)) { found = item; break; }
            }
            while (found != null)
            {
                FillFolder(found);
                found.IsExpanded = true;
                if (string.Equals(((string)found.Tag).TrimEnd('\\', '/'), folder.TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase)) { found.IsSelected = true; return; }
                TreeViewItem next = null;
                foreach (TreeViewItem child in found.Items)
                {
                    string path = ((string)child.Tag).TrimEnd('\\', '/');
                    if (folder.StartsWith(path, StringComparison.OrdinalIgnoreCase) && (folder.Length == path.Length || folder[path.Length] == '\\' || folder[path.Length] == '/')) { next = child; break; }
                }
                found = next;
            }
        }

        private TreeViewItem FolderItem(string header, string path)
        {
            TreeViewItem item = new TreeViewItem { Header = header, Tag = path };
            item.Items.Add(string.Empty);
            item.Expanded += (s, e) => { if (ReferenceEquals(e.OriginalSource, item)) FillFolder(item); };
            return item;
        }

        private void FillFolder(TreeViewItem item)
        {
            item.Items.Clear();
            try
            {
                foreach (string sub in Directory.GetDirectories((string)item.Tag)) item.Items.Add(FolderItem(Path.GetFileName(sub), sub));
            }
            catch (Exception ex) { FileFunctions.Diag.Warn("List folder " + item.Tag + ": " + ex.Message); }
        }
    }

    /// <summary>The text pane's box.</summary>
    public class SimpleTextBox : TextBox
    {
    }

    /// <summary>Shows a web page or a file the browser can show (HTML, text, XML...).</summary>
    public class WebViewer : ContentControl
    {
        private readonly WebBrowser _browser = new WebBrowser();

        public WebViewer()
        {
            Content = _browser;
        }

        /// <summary>The file or address shown; setting it navigates there, empty shows nothing.</summary>
        public string Source
        {
            get { return _browser.Source == null ? string.Empty : _browser.Source.OriginalString; }
            set
            {
                Uri address;
                if (string.IsNullOrEmpty(value)) { _browser.NavigateToString("<html></html>"); return; }
                if (!Uri.TryCreate(value, UriKind.Absolute, out address)) address = new Uri(Path.GetFullPath(value));
                _browser.Navigate(address);
            }
        }
    }

    /// <summary>The file list pane.</summary>
    public class FileList : ListBox
    {
    }

    /// <summary>Whether the viewer runs inside another program's window rather than as its own program.</summary>
    public static class WpfHost
    {
        /// <summary>Set by a host program that embeds the viewer; the viewer then leaves shutting down to it.</summary>
        public static bool IsHosted { get; set; }
    }
}
