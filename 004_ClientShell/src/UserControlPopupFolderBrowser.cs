/*
 * Provides a folder-picker popup: a lazily loaded tree of folders inside a draggable, centred box
 * with select and cancel buttons, plus two small data holders. Root folders arrive as TreeItem
 * values. Each tree node keeps its full slash-joined path in its ToolTip and gets a placeholder
 * child, so it shows an expander. Expanding a node replaces the placeholder with the children that
 * the caller's expand callback returns for that path. Select passes the selected node's path to
 * the select callback and closes the host Window, while cancel only closes it. Dragging uses the
 * same anchor-and-offset scheme as the other popups, with an extra check near the scrollbar.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace ClientShell
{
    /// <summary>
    /// dimension settings for popup windows
    /// </summary>
    public class WindowDimensions
    {
        /// <summary>
        /// Stores the four values as given, with no checks.
        /// </summary>
        public WindowDimensions(double width, double height, double top, double left)
        {
            Width = width;
            Height = height;
            Top = top;
            Left = left;
        }

        public double Width = 0;
        public double Height = 0;
        public double Top = 0;
        public double Left = 0;
    }

    /// <summary>
    /// TreeItem class
    /// </summary>
    public class TreeItem
    {
        /// <summary>
        /// Path goes through the property setter; a null path is later read back as empty by the
        /// getter.
        /// </summary>
        public TreeItem(string path, TreeItemType folderType)
        {
            Path = path;
            FolderType = folderType;
        }

        private string _path = "";
        /// <summary>
        /// The getter turns null into an empty string, so readers never receive null; an empty name
        /// yields a root whose path is just "/".
        /// </summary>
        public string Path { get { if (string.IsNullOrEmpty(_path)) { _path = ""; } return _path; } set { _path = value; } }

        private TreeItemType _folderType = TreeItemType.PlainFolder;
        public TreeItemType FolderType { get { return _folderType; } set { _folderType = value; } }
    }

    /// <summary>
    /// Interaction logic for PopupFolderBrowserUserControl.xaml
    /// </summary>
    public partial class PopupFolderBrowserUserControl : UserControl
    {
        public PopupFolderBrowserUserControl()
        {
            InitializeComponent();

            // workaround for rendering treeview in hidden popup 
            ScrlVwrControl.Height = 350;
        }


        // constructor
        public PopupFolderBrowserUserControl(double parentWidth, double parentHeight, List<TreeItem> rootPaths, string buttonSelectText, string buttonCancelText, Action<string> selectCallBack, Func<string, List<TreeItem>> expandFolderCallBack)
        {
            InitializeComponent();

            _parentWidth = parentWidth;
            _parentHeight = parentHeight;

            // The size is set before the limits and centring, because these setters update the
            // _width and _height read below.
            this.PopupWidth = 550;
            this.PopupHeight = 400;

            _maxLeft = _parentWidth - _width;
            _maxTop = _parentHeight - _height;

            _origY = -1;
            _origX = -1;
            _origTop = -1;
            _origLeft = -1;

            this.BdrContainer.Margin = new Thickness((_parentWidth - this.PopupWidth) / 2, (_parentHeight - this.PopupHeight) / 2, 0, 0);
            // The scroll area is the box height minus 50: 400 gives 350, the same fixed height the
            // parameterless constructor uses.
            this.ScrlVwrControl.Height = this.PopupHeight - 50;
            this.PopupButtonSelectText = buttonSelectText;
            this.PopupButtonCancelText = buttonCancelText;

            // Roots are rendered at once and the callbacks stored afterwards. This works because
            // the callbacks are only read on later expand and select events.
            _rootPaths = rootPaths;
            this.RenderRoot();

            _selectCallBack = selectCallBack;
            _expandFolderCallBack = expandFolderCallBack;
        }


        private List<TreeItem> _rootPaths;


        // generate the root folders
        private void RenderRoot()
        {
            // Each root gets a ToolTip of "/" plus its name, so "data" becomes "/data", and this
            // ToolTip is the path handed to both callbacks. Tag holds the type's name as text.
            foreach (TreeItem folder in _rootPaths)
            {
                TreeViewItem folderItem = new TreeViewItem();
                folderItem.Header = folder.Path;
                folderItem.Tag = folder.FolderType.ToString();
                folderItem.ToolTip = "/" + folder.Path;
                folderItem.FontWeight = FontWeights.Normal;
                // The placeholder child makes the node expandable before its children are known;
                // Node_Expanded recognises it by reference.
                folderItem.Items.Add(unitializedNode);      // populate the subfolders
                folderItem.Expanded += new RoutedEventHandler(Node_Expanded);
                folderItem.Selected += new RoutedEventHandler(Node_Selected);
                
                this.FolderPickerTreeView.Items.Add(folderItem);
            }

        }

        // enable the select button when a node is selected
        void Node_Selected(object sender, RoutedEventArgs e)
        {
            // Enables Select once a node with this handler is selected; this code never disables
            // it again.
            this.BtnSelect.IsEnabled = true;
        }

        // expand the folder selected 
        void Node_Expanded(object sender, System.Windows.RoutedEventArgs e)
        {
            TreeViewItem item = (TreeViewItem)sender;

            // Loads children only on the first expansion, when the sole child is the placeholder;
            // later expansions find real children, or none, and leave them as they are.
            if (item.Items.Count == 1 && item.Items[0] == unitializedNode)
            {
                // Cleared before loading, so a failure leaves the node with no children and later
                // expansions do not retry.
                item.Items.Clear();

                try
                {
                    // get the folders in the expanded folder
                    string expandedFolder = item.ToolTip.ToString();
                    // With no callback the result is null and the loop below throws. Like any
                    // exception from the callback, that is swallowed here, leaving the node empty.
                    List<TreeItem> expandedFolders = this._expandFolderCallBack?.Invoke(expandedFolder);

                    // render all the folders
                    foreach (TreeItem folder in expandedFolders)
                    {
                        TreeViewItem folderItem = new TreeViewItem();
                        folderItem.Header = folder.Path;
                        folderItem.Tag = folder.FolderType.ToString();
                        // The child path extends the parent's: "/data" plus "logs" gives
                        // "/data/logs".
                        folderItem.ToolTip = item.ToolTip.ToString() + "/" + folder.Path;
                        folderItem.FontWeight = FontWeights.Normal;
                        folderItem.Items.Add(unitializedNode);      // populate the subfolders
                        // Children get the same expand handler, so deeper levels load lazily in
                        // the same way.
                        folderItem.Expanded += new RoutedEventHandler(Node_Expanded);
                        item.Items.Add(folderItem);
                    }
                }
                catch (Exception) { }
            }

            // all done
        }

        // on select clicked button event
        private void BtnSelect_Click(object sender, RoutedEventArgs e)
        {
            // Reads the path from the selected node's ToolTip; this needs a selection, which is
            // what enables the button.
            TreeViewItem item = (TreeViewItem)this.FolderPickerTreeView.SelectedItem;
            _selectCallBack?.Invoke(item.ToolTip.ToString());

            this.CloseWin();
        }

        // on cancel clicked button event
        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            this.CloseWin();
        }

        // close the window/pupup
        private void CloseWin()
        {
            // The host Window is found through the cancel button; if there is none, nothing
            // happens.
            Window parentWin = Window.GetWindow(this.BtnCancel);
            if (parentWin == null)
                return;

            parentWin.Close();
        }

        public int PopupWidth
        {
            get { return _width; }
            set
            {
                _width = value;
                this.BdrContainer.Width = _width;
            }
        }

        public int PopupHeight
        {
            get { return _height; }
            set
            {
                _height = value;
                this.BdrContainer.Height = _height;
            }
        }

        public string PopupButtonSelectText
        {
            get { return _buttonSelectText; }
            set
            {
                _buttonSelectText = value;
                BtnSelect.Content = _buttonSelectText;
            }
        }

        public string PopupButtonCancelText
        {
            get { return _buttonCancelText; }
            set
            {
                _buttonCancelText = value;
                BtnCancel.Content = _buttonCancelText;
            }
        }

        // dragging the popup around
        private void OnMouseMove(object sender, MouseEventArgs e)
        {
            System.Windows.Point pos = Mouse.GetPosition(this);

            if (e.LeftButton == MouseButtonState.Pressed)
            {
                double diffY = pos.Y - _origY;
                double diffX = pos.X - _origX;

                double newLeft = _origLeft + diffX;
                double newTop = _origTop + diffY;

                // Each axis is clamped to 0..max, as in the other popups.
                if (newLeft < 0)
                    newLeft = 0;

                if (newTop < 0)
                    newTop = 0;

                if (newLeft > _maxLeft)
                    newLeft = _maxLeft;

                if (newTop > _maxTop)
                    newTop = _maxTop;

                // workaround to hide the vertical scrollbar if the form is dragged horizontal close to right
                double scrollbarWidth = System.Windows.SystemParameters.VerticalScrollBarWidth;
                // Viewport width minus one vertical scrollbar width; e.g. 500 minus 17 gives 483.
                double scroll_viewable_width = ScrlVwrControl.ViewportWidth - scrollbarWidth;
                // The pointer's horizontal distance from the box's new left edge.
                double scroll_visible_width = pos.X - newLeft;
                // The move is applied only while that distance is under the limit. Otherwise this
                // event is dropped: the box stays put and the anchor is kept.
                if(scroll_visible_width < scroll_viewable_width)
                {
                    // allow dragging
                    this.BdrContainer.Margin = new Thickness(newLeft, newTop, 0, 0);
                }
            }
            else
            {
                _origY = pos.Y;
                _origX = pos.X;
                _origTop = this.BdrContainer.Margin.Top;
                _origLeft = this.BdrContainer.Margin.Left;
            }
        }

        // private variables
        private double _parentWidth = 550;
        private double _parentHeight = 400;
        private int _width = 550;
        private int _height = 400;
        /// <summary>
        /// The constructor overwrites these limits; the initial values only matter for the
        /// parameterless form.
        /// </summary>
        private double _maxLeft = 450;
        private double _maxTop = 300;
        double _origY = -1;
        double _origX = -1;
        double _origTop = -1;
        double _origLeft = -1;
        /// <summary>
        /// The getters return these defaults, but the buttons only receive text when the setters
        /// run.
        /// </summary>
        private string _buttonSelectText = "Select";
        private string _buttonCancelText = "Cancel";
        private Action<string> _selectCallBack = null;
        private Func<string, List<TreeItem>> _expandFolderCallBack = null;

        // used for loading all nodes
        object unitializedNode = null;

        /// <summary>
        /// Scroll the content vertically with the mouse wheel
        /// Workaround because when a treeviewitem is expanded, the horizontal scroll is shown because some treeviewitem width is set by the text length (unlike wpf file browser, which the width is set to fixed size)
        /// As a result, the horizontal scroll masks the vertical scrollbar
        /// This seems to only happen when expanding the treeviewitem
        /// </summary>
        private void ScrlVwrControl_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            // workaround to prevent horizontal scrolling bar from masking the vertical scrollbar
            ScrollViewer scrollViewer = sender as ScrollViewer;
            // Scrolls vertically by a tenth of the wheel delta, using integer division: a standard
            // notch of 120 moves 12 pixels, upward for a positive delta. Marking the event handled
            // stops the ScrollViewer's own wheel scrolling.
            scrollViewer.ScrollToVerticalOffset(scrollViewer.VerticalOffset - e.Delta / 10);
            e.Handled = true;
        }


    }
}
