using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace Simple.Settings.Wizard
{
    /// <summary>
    /// Lazily browses the folders of a SharePoint document library and lets the user pick the
    /// folder to upload into. Folders are fetched one level at a time as the tree is expanded.
    /// </summary>
    public partial class SharePointFolderBrowserDialog : Window
    {
        /// <summary>
        /// Dummy child that gives an unexpanded node its expander arrow; its presence marks a node
        /// whose sub-folders have not been fetched yet.
        /// </summary>
        private const string Placeholder = "__placeholder__";

        private readonly Func<string, string[]> _listFolders;
        private readonly string _libraryName;
        private readonly string _initialPath;

        /// <summary>
        /// The selected folder path relative to the library root, using '/' as separator.
        /// An empty string means the library root itself is selected.
        /// </summary>
        public string SelectedFolderPath { get; private set; }

        /// <summary>
        /// SharePointFolderBrowserDialog constructor
        /// </summary>
        /// <param name="libraryName">Display name of the document library (root node).</param>
        /// <param name="currentPath">The currently configured folder path (may be empty/null).</param>
        /// <param name="listFolders">Function returning the sub-folders of a path. Takes the
        /// parent path (empty for the library root) and returns one '|' separated string per
        /// sub-folder, whose second field is the folder name and third field its path.</param>
        public SharePointFolderBrowserDialog(string libraryName, string currentPath, Func<string, string[]> listFolders)
        {
            InitializeComponent();
            _libraryName = string.IsNullOrWhiteSpace(libraryName) ? "Document library" : libraryName;
            // Leading and trailing slashes are trimmed so "/A/B/" and "A/B" select the same node.
            _initialPath = (currentPath ?? string.Empty).Trim('/');
            _listFolders = listFolders;

            // The current path is reported until the user picks something, so OK without a
            // selection keeps the configured folder.
            SelectedFolderPath = _initialPath;
            SelectedPathText.Text = FormatPath(_initialPath);

            Loaded += SharePointFolderBrowserDialog_Loaded;
            SourceInitialized += (s, e) => DialogIcon.ApplyFromOwner(this);
        }

        /// <summary>Display form of a selected path.</summary>
        private string FormatPath(string path) => string.IsNullOrEmpty(path) ? "(library root)" : path;

        /// <summary>Builds the root node and then auto-expands down the path that was selected.</summary>
        private async void SharePointFolderBrowserDialog_Loaded(object sender, RoutedEventArgs e)
        {
            var root = new TreeViewItem()
            {
                Header     = _libraryName,
                Tag        = string.Empty,   // empty path = library root
                IsExpanded = false
            };
            // The root starts with only the placeholder so ExpandNode treats it as not yet loaded.
            root.Items.Add(Placeholder);
            root.Expanded += Node_Expanded;
            FolderTree.Items.Add(root);

            try
            {
                // The root is filled before walking the saved path, since SelectPath matches
                // children by name.
                await ExpandNode(root);
                if (!string.IsNullOrEmpty(_initialPath))
                    await SelectPath(root, _initialPath.Split('/'));
                InstructionText.Text = "Select the folder to upload into. Choose the library itself to upload to its root.";
            }
            catch (Exception ex)
            {
                InstructionText.Text = $"Could not list folders: {ex.Message}";
            }
            finally
            {
                BusyIndicator.Visibility = Visibility.Hidden;
                FolderTree.Visibility    = Visibility.Visible;
                // The root is expanded in finally so the tree shows its first level even when
                // walking the saved path failed.
                if (FolderTree.Items.Count > 0)
                    ((TreeViewItem)FolderTree.Items[0]).IsExpanded = true;
            }
        }

        /// <summary>Replaces the placeholder child of <paramref name="node"/> with its real sub-folders.</summary>
        private async System.Threading.Tasks.Task ExpandNode(TreeViewItem node)
        {
            // A node is loaded only when its sole child is the placeholder; loaded nodes and nodes
            // with no sub-folders are skipped, so each level is fetched at most once.
            if (node.Items.Count != 1 || !Placeholder.Equals(node.Items[0]))
                return;   // already populated

            string path = (string)node.Tag;
            string[] folders;
            try
            {
                BusyIndicator.Visibility = Visibility.Visible;
                // The folder callback runs on a worker thread; exceptions from it propagate to the
                // caller after the busy bar is hidden.
                folders = await System.Threading.Tasks.Task.Run(() => _listFolders(path));
            }
            finally
            {
                BusyIndicator.Visibility = Visibility.Hidden;
            }

            node.Items.Clear();
            foreach (string folder in folders ?? new string[0])
            {
                // Each entry is "x|name|path"; entries with fewer than three fields are skipped.
                // The path field, not the name, becomes the node's Tag.
                var parts = folder.Split(new char[] { '|' });
                if (parts.Length < 3)
                    continue;

                var child = new TreeViewItem()
                {
                    Header = parts[1],                       // folder name
                    Tag    = parts[2]                        // folder path
                };
                child.Items.Add(Placeholder);
                child.Expanded += Node_Expanded;
                node.Items.Add(child);
            }
        }

        /// <summary>Walks the tree along <paramref name="segments"/> and expands/selects each node.</summary>
        private async System.Threading.Tasks.Task SelectPath(TreeViewItem node, string[] segments)
        {
            TreeViewItem current = node;
            foreach (string segment in segments)
            {
                // Empty segments from doubled slashes such as "A//B" are ignored.
                if (string.IsNullOrEmpty(segment))
                    continue;

                await ExpandNode(current);
                current.IsExpanded = true;

                // Segments are matched against the displayed folder name without case, not against
                // the stored path.
                var child = current.Items.OfType<TreeViewItem>()
                    .FirstOrDefault(c => string.Equals((string)c.Header, segment, StringComparison.OrdinalIgnoreCase));
                if (child == null)
                    break;   // configured folder is missing - keep the deepest existing node selected

                current = child;
            }
            current.IsSelected = true;
            current.BringIntoView();
        }

        #region Event Handler

        /// <summary>Handles the lazy population of a folder node the first time it is expanded.</summary>
        private async void Node_Expanded(object sender, RoutedEventArgs e)
        {
            // Expanded bubbles up from nested items, so the handler uses OriginalSource to load
            // the node that was actually expanded, not each ancestor.
            if (!(e.OriginalSource is TreeViewItem node))
                return;
            try
            {
                await ExpandNode(node);
            }
            catch (Exception ex)
            {
                InstructionText.Text = $"Could not list folders: {ex.Message}";
            }
        }

        /// <summary>Handles the selection change, recording the chosen folder path.</summary>
        private void FolderTree_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            if (!(e.NewValue is TreeViewItem node))
                return;

            // A node without a Tag is treated as the library root.
            SelectedFolderPath    = (string)node.Tag ?? string.Empty;
            SelectedPathText.Text = FormatPath(SelectedFolderPath);
        }

        /// <summary>Handles the Click event of the OK button.</summary>
        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
            Close();
        }

        /// <summary>Handles the Click event of the Cancel button.</summary>
        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        #endregion
    }
}
