/*
 * Shows a centered, draggable panel inside its parent window, with a label, an editable text box
 * and save and cancel buttons. The constructors store the parent size and size the panel through
 * the PopupWidth and PopupHeight setters. They then derive drag limits from that size and center
 * the panel by margin. The properties write straight into the named XAML elements, so they work
 * only after InitializeComponent. Save hands the text box content to the callback and closes the
 * hosting window; cancel only closes it.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;

namespace DesktopAgent
{
    /// <summary>
    /// Interaction logic for PopupTextInputUserControl.xaml
    /// </summary>
    public partial class PopupTextInputUserControl : UserControl
    {
        /// <summary>
        /// Drag limits: the panel's top-left margin may range from 0 up to parent size minus panel
        /// size.
        /// </summary>
        double _parentWidth = 450, _parentHeight = 300, _maxLeft = 450, _maxTop = 300;
        /// <summary>
        /// -1 means no drag anchor has been recorded yet.
        /// </summary>
        double _origY = -1, _origX = -1, _origTop = -1, _origLeft = -1;
        int _width = 450, _height = 300;
        string _label = "", _input = "", _buttonText = "";

        /// <summary>
        /// May be null; BtnSave_Click then only closes the window.
        /// </summary>
        Action<string> SaveCallBack = null;

        public PopupTextInputUserControl()
        {
            InitializeComponent();
        }

        public PopupTextInputUserControl(double parentWidth, double parentHeight, string title, string message, string buttonYesText,
            string buttonNoText, Action<string> saveCallBack)
        {
            InitializeComponent();

            _parentWidth = parentWidth;
            _parentHeight = parentHeight;
            PopupWidth = 450;
            PopupHeight = 200;

            // Uses _width and _height as just set by the setters: a 450 by 200 panel in an 800 by
            // 600 parent gives _maxLeft 350 and _maxTop 400.
            _maxLeft = _parentWidth - _width;
            _maxTop = _parentHeight - _height;
            _origY = -1;
            _origX = -1;
            _origTop = -1;
            _origLeft = -1;

            // Centers by margin; with the same sizes the margin is (175, 200).
            BdrContainer.Margin = new Thickness((_parentWidth - PopupWidth) / 2, (_parentHeight - PopupHeight) / 2, 0, 0);

            PopupLabel = title;
            PopupInput = message;
            PopupSaveButtonText = buttonYesText;
            PopupNoButtonText = buttonNoText;

            SaveCallBack = saveCallBack;
        }

        public PopupTextInputUserControl(double parentWidth, double parentHeight, int width, int height, string title, string message, string buttonYesText,
            string buttonNoText, Action<string> saveCallBack)
        {
            InitializeComponent();

            _parentWidth = parentWidth;
            _parentHeight = parentHeight;
            PopupWidth = width;
            PopupHeight = height;

            // Same limits from the caller's size, e.g. 300 by 150 in 800 by 600 gives 500 and 450;
            // a panel wider than the parent makes _maxLeft negative.
            _maxLeft = _parentWidth - _width;
            _maxTop = _parentHeight - _height;
            _origY = -1;
            _origX = -1;
            _origTop = -1;
            _origLeft = -1;

            BdrContainer.Margin = new Thickness((_parentWidth - PopupWidth) / 2, (_parentHeight - PopupHeight) / 2, 0, 0);

            PopupLabel = title;
            PopupInput = message;
            PopupSaveButtonText = buttonYesText;
            PopupNoButtonText = buttonNoText;

            SaveCallBack = saveCallBack;
        }

        public int PopupWidth
        {
            get { return _width; }
            set
            {
                _width = value;
                BdrContainer.Width = _width;
            }
        }
        public int PopupHeight
        {
            get { return _height; }
            set
            {
                _height = value;
                BdrContainer.Height = _height;
            }
        }
        public string PopupLabel
        {
            get { return _label; }
            set
            {
                _label = value;
                TxtLabel.Text = _label;
            }
        }

        public string PopupInput
        {
            // Reads the live text box, so it returns what the user typed, not the initial message.
            get { return TxtInput.Text; }
            set
            {
                _input = value;
                TxtInput.Text = _input;
            }
        }

        public string PopupSaveButtonText
        {
            get { return _buttonText; }
            set
            {
                _buttonText = value;
                BtnSave.Content = _buttonText;
            }
        }

        public string PopupNoButtonText
        {
            get { return _buttonText; }
            set
            {
                _buttonText = value;
                BtnCancel.Content = _buttonText;
            }
        }

        void BtnSave_Click(object sender, RoutedEventArgs e)
        {
            // The callback runs before the window closes, receiving the edited text.
            SaveCallBack?.Invoke(PopupInput);
            CloseWin();
        }

        private void CloseWin()
        {
            // Closes whichever window hosts this control, found from the cancel button.
            Window win = Window.GetWindow(BtnCancel);
            win?.Close();
        }

        void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            CloseWin();
        }

        void OnMouseMove(object sender, MouseEventArgs e)
        {
            // Position relative to this control, the same space the panel margin is measured in.
            Point currentPos = Mouse.GetPosition(this);

            if (e.LeftButton == MouseButtonState.Pressed)
            {
                // Offset from the anchor recorded while the button was up: anchor (100, 50),
                // margin (175, 200) and mouse now at (130, 40) give a target of (205, 190).
                double offsetY = currentPos.Y - _origY;
                double offsetX = currentPos.X - _origX;
                double targetLeft = _origLeft + offsetX;
                double targetTop = _origTop + offsetY;

                // Clamped into 0.._maxLeft and 0.._maxTop to keep the panel inside the parent; the
                // upper-limit checks run last, so they decide when a limit is negative.
                if (targetLeft < 0) { targetLeft = 0; }
                if (targetTop < 0) { targetTop = 0; }
                if (targetLeft > _maxLeft) { targetLeft = _maxLeft; }
                if (targetTop > _maxTop) { targetTop = _maxTop; }


                BdrContainer.Margin = new Thickness(targetLeft, targetTop, 0, 0);

            }
            else
            {
                // Every move with the button up refreshes the anchor, so a drag starts from where
                // the mouse was just before pressing.
                _origY = currentPos.Y;
                _origX = currentPos.X;
                _origTop = BdrContainer.Margin.Top;
                _origLeft = BdrContainer.Margin.Left;
            }


        }

    }
}
