/*
 * Shows an alert box with one button inside a full-window overlay and lets the user drag the box
 * around within that overlay. A constructor sizes the inner border and centers it through its
 * top-left margin. It then fills the icon, title, message and button through property setters,
 * each of which writes straight into its named control. Dragging is driven only by mouse-move
 * events: while the left button is up the handler records the pointer and border position, and
 * while it is down it offsets the border by the pointer's travel from that record, clamped to the
 * overlay. The button runs the optional callback and then closes the hosting window.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace DesktopAgent
{
	/// <summary>
	/// Interaction logic for PopupAlertUserControl.xaml
	/// </summary>
	public partial class PopupAlertUserControl : UserControl
    {
        /// <summary>
        /// Optional action run by the button before the window closes; when null, the button only
        /// closes the window.
        /// </summary>
        private Action OKCallBack = null;
        private PopupHelpers.PopupAlertTypes _type = PopupHelpers.PopupAlertTypes.info;
        /// <summary>
        /// Overlay size, drag clamps and drag anchor; the -1 anchor values are overwritten by the
        /// first mouse move made with the button up.
        /// </summary>
        private double _parentWidth = 450, _parentHeight = 300, _maxLeft = 450, _maxTop = 300, _origY = -1, _origX = -1, _origTop = -1, _origLeft = -1;
        private int _width = 450, _height = 300;
        private string _title = "", _message = "", _buttonText = "";

        /// <summary>
        /// Only loads the XAML; sizes, centering, texts, clamps and callback keep their field
        /// defaults.
        /// </summary>
        public PopupAlertUserControl()
		{
            InitializeComponent();
		}

        public PopupAlertUserControl(PopupHelpers.PopupAlertTypes type, double parentWidth, double parentHeight, string title, string message, string buttonText, Action okCallBack)
        {
            InitializeComponent();

            _parentWidth = parentWidth;
            _parentHeight = parentHeight;

            this.PopupWidth = 450;
            this.PopupHeight = 300;

            // Computed after PopupWidth/PopupHeight so the clamps use the new size; an 850x650
            // overlay with a 450x300 box gives _maxLeft 400 and _maxTop 350.
            _maxLeft = _parentWidth - _width;
            _maxTop = _parentHeight - _height;

            _origY = -1;
            _origX = -1;
            _origTop = -1;
            _origLeft = -1;

            // Centers the box: in the 850x650 example the left margin is (850-450)/2 = 200 and the
            // top margin (650-300)/2 = 175; the drag handler later moves the box by rewriting
            // these two values.
            BdrContainer.Margin = new Thickness((_parentWidth - this.PopupWidth) / 2, (_parentHeight - this.PopupHeight) / 2, 0, 0);

            this.PopupType = type;
            this.PopupTitle = title;
            this.PopupMessage = message;
            this.PopupButtonText = buttonText;

            OKCallBack = okCallBack;
        }

        /// <summary>
        /// Same steps as the fixed-size constructor, but the clamps and centering use the caller's
        /// width and height.
        /// </summary>
        public PopupAlertUserControl(PopupHelpers.PopupAlertTypes type, double parentWidth, double parentHeight, int width, int height, string title, string message, string buttonText, Action okCallBack)
        {
            InitializeComponent();

            _parentWidth = parentWidth;
            _parentHeight = parentHeight;

            this.PopupWidth = width;
            this.PopupHeight = height;

            _maxLeft = _parentWidth - _width;
            _maxTop = _parentHeight - _height;

            _origY = -1;
            _origX = -1;
            _origTop = -1;
            _origLeft = -1;

            BdrContainer.Margin = new Thickness((_parentWidth - this.PopupWidth) / 2, (_parentHeight - this.PopupHeight) / 2, 0, 0);

            this.PopupType = type;
            this.PopupTitle = title;
            this.PopupMessage = message;
            this.PopupButtonText = buttonText;
            
            OKCallBack = okCallBack;
        }

        public PopupHelpers.PopupAlertTypes PopupType
        {
            get { return _type; }
            // Any value other than error or question, including an undefined enum value, is stored
            // as info, so the getter only ever returns one of the three named types.
            set
            {
                if (value == PopupHelpers.PopupAlertTypes.error)
                {
                    _type = PopupHelpers.PopupAlertTypes.error;
                    // Error shows its own glyph in red; question and info use blue.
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
                // Only resizes the border; _maxLeft and _maxTop are set in the constructors, not
                // here.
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
            set {
                _title = value;
                this.txtMessageTitle.Text = _title;
            }
        }

        public string PopupMessage
        {
            get { return _message; }
            set
            {
                _message = value;
                this.txtMessage.Text = _message;
            }
        }

        public string PopupButtonText
        {
            get { return _buttonText; }
            set
            {
                _buttonText = value;
                this.BtnOK.Content = _buttonText;
            }
        }

        private void BtnOK_Click(object sender, RoutedEventArgs e)
        {
            // The callback runs while the modal window is still open; an exception from it skips
            // CloseWin.
            if (OKCallBack != null)
            { OKCallBack(); }
            CloseWin();
        }
        
        void CloseWin()
        {
            // Resolves the hosting Window from a child control; if the control is not in a window,
            // nothing is closed.
            Window window = Window.GetWindow(this.BtnOK);
            if (window != null)
                window.Close();
        }

        /// <summary>
        /// Each move made with the button up resets the anchor, so a press always drags relative to
        /// the last position seen before it.
        /// </summary>
        private void OnMouseMove(object sender, System.Windows.Input.MouseEventArgs e)
        {
            Point _curContentMousePoint = Mouse.GetPosition(this);
            if (e.LeftButton == MouseButtonState.Pressed)
            {
                // Example: the anchor is pointer (300,200) with margin (200,175); moving to
                // (350,180) gives newLeft 250 and newTop 155.
                double onChangeY = _curContentMousePoint.Y - _origY;
                double onChangeX = _curContentMousePoint.X - _origX;

                double newLeft = _origLeft + onChangeX;
                double newTop = _origTop + onChangeY;

                // Keeps left within 0.._maxLeft and top within 0.._maxTop, so the box cannot be
                // dragged past an edge of the overlay.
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

                BdrContainer.Margin = new Thickness(newLeft, newTop, 0, 0);
            }
            else
            {
                _origY = _curContentMousePoint.Y;
                _origX = _curContentMousePoint.X;
                _origTop = BdrContainer.Margin.Top;
                _origLeft = BdrContainer.Margin.Left;
            }
        }
    }
}
