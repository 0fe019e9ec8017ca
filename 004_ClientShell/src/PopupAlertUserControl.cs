/*
 * Shows an alert box inside a host window, with an icon, a title, a message and one button,
 * centred on a parent area and draggable with the mouse. The constructors store the parent size
 * and set the box size through properties, which also size the XAML border. They then work out
 * drag limits from that size, centre the box and fill in the texts, and each setter pushes its
 * value straight into its named element. Clicking the button runs the caller's callback first and
 * then closes the hosting Window. The mouse-move handler does all the dragging: it records an
 * anchor while the left button is up and moves the box from that anchor while the button is held.
 */
using System;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace ClientShell
{
    /// <summary>
    /// Interaction logic for PopupAlertUserControl.xaml
    /// </summary>
    public partial class PopupAlertUserControl : UserControl
    {
        /// <summary>
        /// Only loads the XAML, so the fields keep their initial values: a 450 by 300 box of info
        /// type with empty texts, unless properties are set later.
        /// </summary>
        public PopupAlertUserControl()
        {
            InitializeComponent();
        }

        // alert popup
        public PopupAlertUserControl(PopupHelpers.PopupAlertTypes type, double parentWidth, double parentHeight, string title, string message, string buttonText, Action okCallBack)
        {
            InitializeComponent();

            _parentWidth = parentWidth;
            _parentHeight = parentHeight;

            // Must run before the limits below, because these setters update _width and _height,
            // which _maxLeft and _maxTop read.
            this.PopupWidth = 450;
            this.PopupHeight = 300;

            // Largest left and top margin that keeps the box inside the parent; e.g. a 1000-wide
            // parent with a 450-wide box gives 550. If the parent is smaller than the box, the
            // limit is negative.
            _maxLeft = _parentWidth - _width;
            _maxTop = _parentHeight - _height;

            _origY = -1;
            _origX = -1;
            _origTop = -1;
            _origLeft = -1;

            // Centres the box by its margin: a 1000 by 700 parent with a 450 by 300 box gives left
            // 275 and top 200.
            this.BdrContainer.Margin = new Thickness((_parentWidth - this.PopupWidth) / 2, (_parentHeight - this.PopupHeight) / 2, 0, 0);

            this.PopupType = type;
            this.PopupTitle = title;
            this.PopupMessage = message;
            this.PopupButtonText = buttonText;

            // May be null; the click handler then only closes.
            this.OKCallBack = okCallBack;

            if(CommonUtils.IsWin10DarkMode())
            {
                txtMessageTitle.Foreground = App.DarkModeLightest;
                txtMessage.Foreground = App.DarkModeLightest;
            }
        }

        // alert popup
        public PopupAlertUserControl(PopupHelpers.PopupAlertTypes type, double parentWidth, double parentHeight, int width, int height, string title, string message, string buttonText, Action okCallBack)
        {
            InitializeComponent();

            _parentWidth = parentWidth;
            _parentHeight = parentHeight;

            // Same as the other overload, except that the box takes the caller's size, and the
            // limits and centring follow it.
            this.PopupWidth = width;
            this.PopupHeight = height;

            _maxLeft = _parentWidth - _width;
            _maxTop = _parentHeight - _height;

            _origY = -1;
            _origX = -1;
            _origTop = -1;
            _origLeft = -1;

            this.BdrContainer.Margin = new Thickness((_parentWidth - this.PopupWidth) / 2, (_parentHeight - this.PopupHeight) / 2, 0, 0);

            this.PopupType = type;
            this.PopupTitle = title;
            this.PopupMessage = message;
            this.PopupButtonText = buttonText;

            this.OKCallBack = okCallBack;

            if (CommonUtils.IsWin10DarkMode())
            {
                txtMessageTitle.Foreground = App.DarkModeLightest;
                txtMessage.Foreground = App.DarkModeLightest;
            }
        }


        // private variables
        private PopupHelpers.PopupAlertTypes _type = PopupHelpers.PopupAlertTypes.info;
        private double _parentWidth = 450;
        private double _parentHeight = 300;
        private int _width = 450;
        private int _height = 300;
        private double _maxLeft = 450;
        private double _maxTop = 300;
        /// <summary>
        /// Drag anchor: the pointer position and the box margin taken on the last move without the
        /// left button; -1 until the first such move.
        /// </summary>
        double _origY = -1;
        double _origX = -1;
        double _origTop = -1;
        double _origLeft = -1;
        private string _title = "";
        private string _message = "";
        private string _buttonText = "";
        private Action OKCallBack = null;

        // public variables
        public PopupHelpers.PopupAlertTypes PopupType
        {
            get { return _type; }
            set
            {
                // Any value other than error or question falls through to info, so _type only ever
                // holds one of these three.
                if (value == PopupHelpers.PopupAlertTypes.error)
                {
                    _type = PopupHelpers.PopupAlertTypes.error;
                    LblIcon.Content = "Ķ";
                    LblIcon.Foreground = Brushes.Red;
                }
                else if (value == PopupHelpers.PopupAlertTypes.question)
                {
                    _type = PopupHelpers.PopupAlertTypes.question;
                    LblIcon.Content = "?";
                    LblIcon.Foreground = Brushes.Blue;
                }
                else
                {
                    _type = PopupHelpers.PopupAlertTypes.info;
                    LblIcon.Content = "I";
                    LblIcon.Foreground = Brushes.Blue;
                }
            }
        }

        public int PopupWidth
        {
            get { return _width; }
            set
            {
                // Writes the border's Width directly, so a later change resizes the box but does
                // not recompute the drag limits or recentre it.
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

        public string PopupTitle
        {
            get { return _title; }
            set
            {
                _title = value;
                txtMessageTitle.Text = _title;
            }
        }

        public string PopupMessage
        {
            get { return _message; }
            set
            {
                _message = value;
                txtMessage.Text = _message;
            }
        }

        public string PopupButtonText
        {
            get { return _buttonText; }
            set
            {
                _buttonText = value;
                BtnOK.Content = _buttonText;
            }
        }

        // on ok clicked button event
        private void BtnOK_Click(object sender, RoutedEventArgs e)
        {
            // The callback runs before the window closes, so it can still read the control; if it
            // throws, the close is skipped.
            OKCallBack?.Invoke();

            this.CloseWin();
        }

        // close the window/pupup
        private void CloseWin()
        {
            // Finds the hosting Window through the button; when the control is not inside a Window
            // there is nothing to close and the call returns.
            Window parentWin = Window.GetWindow(this.BtnOK);
            if (parentWin == null)
                return;

            parentWin.Close();
        }

        // dragging the popup around
        private void OnMouseMove(object sender, MouseEventArgs e)
        {
            // The position is relative to this control, not to the moving border, so it stays a
            // fixed reference while the margin changes.
            System.Windows.Point pos = Mouse.GetPosition(this);

            if (e.LeftButton == MouseButtonState.Pressed)
            {
                double diffY = pos.Y - _origY;
                double diffX = pos.X - _origX;

                // Offset from the anchor: with an anchor at x 200 and left 100, a pointer at 260
                // gives newLeft 160.
                double newLeft = _origLeft + diffX;
                double newTop = _origTop + diffY;

                // Each axis is clamped to 0..max; with _maxLeft 550, a computed 600 becomes 550.
                if (newLeft < 0)
                    newLeft = 0;

                if (newTop < 0)
                    newTop = 0;

                if (newLeft > _maxLeft)
                    newLeft = _maxLeft;

                if (newTop > _maxTop)
                    newTop = _maxTop;

                this.BdrContainer.Margin = new Thickness(newLeft, newTop, 0, 0);
            }
            else
            {
                // Button up: refresh the anchor so the next press drags from the current pointer
                // and box position.
                _origY = pos.Y;
                _origX = pos.X;
                _origTop = this.BdrContainer.Margin.Top;
                _origLeft = this.BdrContainer.Margin.Left;
            }
        }
    }
}
