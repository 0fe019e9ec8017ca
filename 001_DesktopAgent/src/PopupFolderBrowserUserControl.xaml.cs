/*
 * Shows a draggable folder picker in an overlay: a tree of folders built lazily from
 * caller-supplied data, plus Select and Cancel buttons. The constructor sizes and centers the box,
 * renders one node per root item, and stores two callbacks: one lists a folder's children given
 * its slash-joined path, and the other receives the chosen path. Each node carries a placeholder
 * child so it can be expanded; on first expansion the placeholder is replaced with nodes built
 * from the listing callback. A node's full path is kept in its ToolTip, and Select passes that
 * path back. Dragging follows the same anchor-and-clamp scheme as the other popups, with an extra
 * check against the scroll bar.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Shapes;

namespace DesktopAgent
{
    /// <summary>
    /// Interaction logic for PopupFolderBrowserUserControl.xaml
    /// </summary>
    public partial class PopupFolderBrowserUserControl : UserControl
    {
        /// <summary>
        /// Receives the selected node's path; invoked only from Select.
        /// </summary>
        private Action<string> _selectCallBack = null;
        /// <summary>
        /// Given a node path such as "/root/child", returns that folder's children, which are
        /// turned into nodes on first expansion.
        /// </summary>
        private Func<string, List<TreeItem>> _expandFolderCallBack = null;
        private List<TreeItem> _rootPaths;

        private double _parentWidth = 550, _parentHeight = 400, _maxLeft = 450, _maxTop = 300, _origY = -1, _origX = -1, _origTop = -1, _origLeft = -1;
        private int _width = 550, _height = 400;
        private string _buttonSelectText = "Select", _buttonCancelText = "Cancel";
        /// <summary>
        /// Placeholder child added to every unexpanded node; it is null, so the expansion check is
        /// effectively a comparison with null.
        /// </summary>
        object unitializedNode = null;

        public PopupFolderBrowserUserControl()
        {
            InitializeComponent();

            // Fixed scroll area height; the sizing constructor derives it from PopupHeight
            // instead.
            this.ScrlVwrControl.Height = 350;
        }

        public PopupFolderBrowserUserControl(double parentWidth, double parentHeight, List<TreeItem> rootPaths, string buttonSelectText, string buttonCancelText, Action<string> selectCallBack, Func<string, List<TreeItem>> expandFolderCallBack)
        {
            InitializeComponent();

            _parentWidth = parentWidth;
            _parentHeight = parentHeight;

            this.PopupWidth = 550;
            this.PopupHeight = 400;

            _maxLeft = _parentWidth - _width;
            _maxTop = _parentHeight - _height;

            _origY = -1;
            _origX = -1;
            _origTop = -1;
            _origLeft = -1;

            BdrContainer.Margin = new Thickness((_parentWidth - this.PopupWidth) / 2, (_parentHeight - this.PopupHeight) / 2, 0, 0);
            // The scroll area is 50 units shorter than the box: 350 for the default height of 400.
            this.ScrlVwrControl.Height = this.PopupHeight - 50;

            this.PopupButtonSelectText = buttonSelectText;
            this.PopupButtonCancelText = buttonCancelText;
            
            _rootPaths = rootPaths;
            // Root nodes are built before the callbacks are assigned; this order works because the
            // callbacks are read only on later expansion and Select clicks.
            RenderRoot();
                       
            _selectCallBack = selectCallBack;
            _expandFolderCallBack = expandFolderCallBack;
        }

        void RenderRoot()
        {            
            foreach (TreeItem ti in _rootPaths)
            {                
                TreeViewItem item = new TreeViewItem();
                item.Header = ti.Path;
                // The folder type is kept as text in Tag; nothing in this control reads it back.
                item.Tag = ti.FolderType.ToString();
                // The full path is stored in the ToolTip with a leading slash, so root "Docs"
                // becomes "/Docs"; both expansion and Select read the path from here.
                item.ToolTip = "/" + ti.Path;
                item.FontWeight = FontWeights.Normal;
                // The placeholder lets the node show an expander before its children are known.
                item.Items.Add(unitializedNode);
                item.Expanded += new RoutedEventHandler(Node_Expanded);
                item.Selected += new RoutedEventHandler(Node_Selected);
                FolderPickerTreeView.Items.Add(item);
            }
        }
                
        /// <summary>
        /// Enables Select when a Selected event reaches this handler; until then the button keeps
        /// the state set in XAML.
        /// </summary>
        void Node_Selected(object sender, RoutedEventArgs e)
        {
            BtnSelect.IsEnabled = true;
        }

        void Node_Expanded(object sender, RoutedEventArgs e)
        {
            TreeViewItem item = (TreeViewItem)sender;

            // Only a node whose sole child is the placeholder gets loaded, so each folder is
            // listed at most once; a folder that comes back empty stays childless and is not
            // listed again.
            if ((item.Items.Count == 1) && (item.Items[0] == unitializedNode))
            {
                // The placeholder is removed before listing, so a failing or empty listing leaves
                // the node with no children.
                item.Items.Clear();

                // Any exception from the callback or from building nodes is swallowed; nodes added
                // before the failure stay in the tree.
                try
                {
                    string _folderPath = item.ToolTip.ToString();
                    // When no listing callback is set, this yields null, and the foreach below
                    // then throws into the empty catch.
                    List<TreeItem> treeItems = _expandFolderCallBack?.Invoke(_folderPath);

                    foreach (TreeItem ti in treeItems)
                    {
                        TreeViewItem subitem = new TreeViewItem();
                        subitem.Header = ti.Path;
                        subitem.Tag = ti.FolderType.ToString();
                        // A child's path is the parent's ToolTip plus "/" plus its name, so
                        // "/Docs" and "Work" give "/Docs/Work".
                        subitem.ToolTip = item.ToolTip.ToString() + "/" + ti.Path;
                        subitem.FontWeight = FontWeights.Normal;
                        // Each child gets its own placeholder and Expanded handler, so loading
                        // stays lazy at every depth.
                        subitem.Items.Add(unitializedNode);
                        subitem.Expanded += new RoutedEventHandler(Node_Expanded);
                        item.Items.Add(subitem);
                    }
                }
                catch (Exception)
                {
                }
            }
        }
        
        private void BtnSelect_Click(object sender, RoutedEventArgs e)
        {
            // The cast holds because every item in the tree is a TreeViewItem built in code.
            TreeViewItem item = (TreeViewItem)FolderPickerTreeView.SelectedItem;

            // Hands back the slash-joined path stored in the ToolTip, then closes the window.
            _selectCallBack?.Invoke(item.ToolTip.ToString());            
            CloseWin();
        }
        
        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            CloseWin();
        }

        private void ScrlVwrControl_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            ScrollViewer sv = (ScrollViewer)sender;
            // Scrolls by a tenth of the wheel delta using integer division: a delta of 120 moves
            // 12 units up and -120 moves 12 down; marking the event handled suppresses the default
            // scroll.
            sv.ScrollToVerticalOffset(sv.VerticalOffset - e.Delta / 10);
            e.Handled = true;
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
                this.BtnSelect.Content = _buttonSelectText;
            }
        }

        public string PopupButtonCancelText
        {
            get { return _buttonCancelText; }
            set
            {
                _buttonCancelText = value;
                this.BtnCancel.Content = _buttonCancelText;
            }
        }
        
        void CloseWin()
        {
            // Closes the hosting window found through BtnCancel, if there is one.
            Window window = Window.GetWindow(this.BtnCancel);
            if (window != null)
                window.Close();
        }

        /// <summary>
        /// Uses the same anchor-and-clamp drag as the other popups, except that a move is dropped
        /// when the pointer is too far right inside the box.
        /// </summary>
        private void OnMouseMove(object sender, System.Windows.Input.MouseEventArgs e)
        {
            Point _curContentMousePoint = Mouse.GetPosition(this);

            if (e.LeftButton == MouseButtonState.Pressed)
            {
                double onChangeY = _curContentMousePoint.Y - _origY;
                double onChangeX = _curContentMousePoint.X - _origX;

                double newLeft = _origLeft + onChangeX;
                double newTop = _origTop + onChangeY;

                if (newLeft < 0)
                {
                    newLeft = 0;
                }
                if (newTop < 0)
                {
                    newTop = 0;
                }
                if (newLeft > _maxLeft)
                {
                    newLeft = _maxLeft;
                }
                if (newTop > _maxTop)
                {
                    newTop = _maxTop;
                }

                //-- only move while the mouse is left of the vertical scroll bar, so the popup is not pushed out of reach
                Double viewPortMinusScrollBarWidth = ScrlVwrControl.ViewportWidth - SystemParameters.VerticalScrollBarWidth;
                // Pointer offset from the box's new left edge; with a 500-wide viewport and a
                // 17-wide scroll bar, moves apply only while this offset is under 483.
                Double mouseXDiff = _curContentMousePoint.X - newLeft;
                if (mouseXDiff < viewPortMinusScrollBarWidth)
                {
                    BdrContainer.Margin = new Thickness(newLeft, newTop, 0, 0);
                }
            }
            else
            {
                // Anchor refresh while the button is up; this gives the next press its starting
                // point.
                _origY = _curContentMousePoint.Y;
                _origX = _curContentMousePoint.X;
                _origTop = BdrContainer.Margin.Top;
                _origLeft = BdrContainer.Margin.Left;
            }
        }
    }
}
