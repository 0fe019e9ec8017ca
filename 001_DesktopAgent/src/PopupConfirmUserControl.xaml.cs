/*
 * Shows a confirm box with two buttons, laid out and dragged the same way as the alert popup, but
 * with double sizes and a larger default of 640x480. The constructor sizes and centers the inner
 * border and computes the drag clamps from that size. It then fills the icon, title, message and
 * both button captions through setters that write straight into the controls. Yes runs the
 * optional callback and then closes the hosting window; No only closes it. Mouse-move events
 * record an anchor while the left button is up and, while it is down, offset the border from that
 * anchor within the clamps.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace DesktopAgent
{
    /// <summary>
    /// Interaction logic for PopupConfirmUserControl.xaml
    /// </summary>
    public partial class PopupConfirmUserControl : UserControl
    {
        /// <summary>
        /// Run only from Yes, before the window closes; the No path never calls it.
        /// </summary>
        private Action YesCallBack = null;
        private PopupHelpers.PopupAlertTypes _type = PopupHelpers.PopupAlertTypes.info;
        /// <summary>
        /// The 450x300 field defaults remain only for the parameterless constructor; both sizing
        /// constructors overwrite them.
        /// </summary>
        private double _parentWidth = 450, _parentHeight = 300, _maxLeft = 450, _maxTop = 300, _origY = -1, _origX = -1, _origTop = -1, _origLeft = -1;
        private double _width = 450, _height = 300;
        private string _title = "", _message = "", _buttonYesText = "", _buttonNoText = "";

        /// <summary>
        /// Only loads the XAML; no callback, clamps or centering are set.
        /// </summary>
        public PopupConfirmUserControl()
        {
            InitializeComponent();
        }

        public PopupConfirmUserControl(PopupHelpers.PopupAlertTypes type, double parentWidth, double parentHeight, string title, string message, string buttonYesText, string buttonNoText, Action yesCallBack)
        {
            InitializeComponent();

            _parentWidth = parentWidth;
            _parentHeight = parentHeight;

            // With an 850x650 overlay, this 640x480 default gives clamps of 210 and 170 and a
            // centering margin of (105, 85).
            this.PopupWidth = 640;
            this.PopupHeight = 480;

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
            this.PopupYesButtonText = buttonYesText;
            this.PopupNoButtonText = buttonNoText;

            YesCallBack = yesCallBack;
        }

        /// <summary>
        /// Caller-sized variant; width and height are doubles here, while the alert popup uses int
        /// sizes.
        /// </summary>
        public PopupConfirmUserControl(PopupHelpers.PopupAlertTypes type, double parentWidth, double parentHeight, double width, double height, string title, string message, string buttonYesText, string buttonNoText, Action yesCallBack)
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
            this.PopupYesButtonText = buttonYesText;
            this.PopupNoButtonText = buttonNoText;

            YesCallBack = yesCallBack;
        }

        public PopupHelpers.PopupAlertTypes PopupType
        {
            get { return _type; }
            set
            {
                // Only the icon glyph changes here, not its color; any value other than error or
                // question falls back to info.
                if (value == PopupHelpers.PopupAlertTypes.error)
                {
                    _type = PopupHelpers.PopupAlertTypes.error;
                    LblIcon.Content = "Ķ";
                }
                else if (value == PopupHelpers.PopupAlertTypes.question)
                {
                    _type = PopupHelpers.PopupAlertTypes.question;
                    LblIcon.Content = "?";
                }
                else
                {
                    _type = PopupHelpers.PopupAlertTypes.info;
                    LblIcon.Content = "I";
                }
            }
        }

        public double PopupWidth
        {
            get { return _width; }
            set
            {
                // Resizes the border only; the clamps are fixed by the constructors.
                _width = value;
                this.BdrContainer.Width = _width;
            }
        }

        public double PopupHeight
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

        public string PopupYesButtonText
        {
            get { return _buttonYesText; }
            set
            {
                _buttonYesText = value;
                this.BtnYes.Content = _buttonYesText;
            }
        }

        public string PopupNoButtonText
        {
            get { return _buttonNoText; }
            set
            {
                _buttonNoText = value;
                this.BtnNo.Content = _buttonNoText;
            }
        }
        
        /// <summary>
        /// The callback runs first; if it throws, CloseWin is not reached and the window stays
        /// open.
        /// </summary>
        private void BtnYes_Click(object sender, RoutedEventArgs e)
        {
            if (YesCallBack != null)
            { YesCallBack(); }
            CloseWin();
        }

        void CloseWin()
        {
            // Resolves the hosting window through BtnNo; a missing window means nothing is closed.
            Window window = Window.GetWindow(this.BtnNo);
            if (window != null)
                window.Close();
        }

        /// <summary>
        /// Declining only closes the window; the caller sees the refusal only because the callback
        /// did not run.
        /// </summary>
        private void BtnNo_Click(object sender, RoutedEventArgs e)
        {
            CloseWin();
        }

        /// <summary>
        /// Uses the same drag scheme as the alert popup: with the button up it refreshes the
        /// anchor, and with the button down it moves the box by the pointer's travel.
        /// </summary>
        private void OnMouseMove(object sender, System.Windows.Input.MouseEventArgs e)
        {
            Point _curContentMousePoint = Mouse.GetPosition(this);
            if (e.LeftButton == MouseButtonState.Pressed)
            {
                // Example with the 640x480 box in an 850x650 overlay: from margin (105,85), a drag
                // of (+150,-100) gives (255,-15), which is clamped to left 210 and top 0.
                double onChangeY = _curContentMousePoint.Y - _origY;
                double onChangeX = _curContentMousePoint.X - _origX;

                double newLeft = _origLeft + onChangeX;
                double newTop = _origTop + onChangeY;

                // Lower bounds are applied before upper ones, so if the box is larger than the
                // overlay, the negative upper clamp is what remains.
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
