/*
 * Shows a yes/no confirmation box inside a host window, with an icon, a title, a message and two
 * buttons, centred on a parent area and draggable. The constructors store the parent size and set
 * the box size through properties that also size the XAML border. They then derive drag limits,
 * centre the box and fill in the texts, and each setter pushes its value into its named element.
 * Only the yes button runs the caller's callback, before closing; the no button just closes the
 * hosting Window. Dragging works as in the alert control: the mouse-move handler anchors while the
 * left button is up and moves the box margin from that anchor while it is held.
 */
using System;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;

namespace ClientShell
{
    /// <summary>
    /// Interaction logic for PopupConfirmUserControl.xaml
    /// </summary>
    public partial class PopupConfirmUserControl : UserControl
    {
        /// <summary>
        /// Only loads the XAML; the box stays at the field defaults of 450 by 300, with info type
        /// and empty texts.
        /// </summary>
        public PopupConfirmUserControl()
        {
            InitializeComponent();
        }

        // yes no popup
        public PopupConfirmUserControl(PopupHelpers.PopupAlertTypes type, double parentWidth, double parentHeight, string title, string message, string buttonYesText, string buttonNoText, Action yesCallBack)
        {
            InitializeComponent();

            _parentWidth = parentWidth;
            _parentHeight = parentHeight;

            // Default confirm size is 640 by 480. It is set before _maxLeft and _maxTop because
            // those read _width and _height, which the setters update.
            this.PopupWidth = 640;
            this.PopupHeight = 480;
            
            // Drag limits: a 1280 by 800 parent gives 640 and 320. If the parent is smaller than
            // the box they go negative, and the clamp in OnMouseMove then pins the box at that
            // negative margin.
            _maxLeft = _parentWidth - _width;
            _maxTop = _parentHeight - _height;

            _origY = -1;
            _origX = -1;
            _origTop = -1;
            _origLeft = -1;

            // Centres the box: a 1280 by 800 parent with a 640 by 480 box gives a margin of 320,
            // 160.
            this.BdrContainer.Margin = new Thickness((_parentWidth - this.PopupWidth) / 2, (_parentHeight - this.PopupHeight) / 2, 0, 0);

            this.PopupType = type;
            this.PopupTitle = title;
            this.PopupMessage = message;
            this.PopupYesButtonText = buttonYesText;
            this.PopupNoButtonText = buttonNoText;

            // Optional; without it the yes button behaves just like no.
            this.YesCallBack = yesCallBack;

            if (CommonUtils.IsWin10DarkMode())
            {
                txtMessageTitle.Foreground = App.DarkModeLightest;
                txtMessage.Foreground = App.DarkModeLightest;
            }
        }

        // yes no popup
        public PopupConfirmUserControl(PopupHelpers.PopupAlertTypes type, double parentWidth, double parentHeight, double width, double height, string title, string message, string buttonYesText, string buttonNoText, Action yesCallBack)
        {
            InitializeComponent();

            _parentWidth = parentWidth;
            _parentHeight = parentHeight;

            // The size properties here are double, so this overload accepts fractional sizes,
            // unlike the alert control.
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
            this.PopupYesButtonText = buttonYesText;
            this.PopupNoButtonText = buttonNoText;

            this.YesCallBack = yesCallBack;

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
        private double _width = 450;
        private double _height = 300;
        private double _maxLeft = 450;
        private double _maxTop = 300;
        double _origY = -1;
        double _origX = -1;
        double _origTop = -1;
        double _origLeft = -1;
        private string _title = "";
        private string _message = "";
        private string _buttonText = "";
        private string _buttonNoText = "";
        /// <summary>
        /// Invoked only from the yes button; the no path never calls back.
        /// </summary>
        private Action YesCallBack = null;

        // public variables
        public PopupHelpers.PopupAlertTypes PopupType
        {
            get { return _type; }
            set
            {
                // Only the icon glyph changes with the type; this setter does not touch the icon
                // colour. Any value other than error or question is stored as info.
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
                // Resizes the border at once, but leaves the drag limits and the centring from
                // construction unchanged.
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

        public string PopupYesButtonText
        {
            get { return _buttonText; }
            set
            {
                _buttonText = value;
                BtnYes.Content = _buttonText;
            }
        }

        public string PopupNoButtonText
        {
            get { return _buttonNoText; }
            set
            {
                _buttonNoText = value;
                BtnNo.Content = _buttonNoText;
            }
        }

        // on yes clicked button event
        private void BtnYes_Click(object sender, RoutedEventArgs e)
        {
            // The callback runs first; an exception from it stops the window from closing.
            YesCallBack?.Invoke();

            this.CloseWin();
        }

        // close the window/pupup
        private void CloseWin()
        {
            // Looks up the hosting Window through the no button; without a host Window it returns
            // without closing anything.
            Window parentWin = Window.GetWindow(this.BtnNo);
            if (parentWin == null)
                return;

            parentWin.Close();
        }

        // on no clicked button event
        private void BtnNo_Click(object sender, RoutedEventArgs e)
        {
            // Declining only closes; no callback is passed for this path.
            this.CloseWin();
        }

        // dragging the popup around
        private void OnMouseMove(object sender, MouseEventArgs e)
        {
            // Coordinates relative to this control stay fixed while the border's margin moves
            // inside it.
            System.Windows.Point pos = Mouse.GetPosition(this);

            if (e.LeftButton == MouseButtonState.Pressed)
            {
                double diffY = pos.Y - _origY;
                double diffX = pos.X - _origX;

                // The move equals the pointer travel since the anchor: anchor left 320 plus 50
                // pixels of travel gives 370 before clamping.
                double newLeft = _origLeft + diffX;
                double newTop = _origTop + diffY;

                // Each axis is clamped to 0 first and then to the max, so the max wins when it is
                // below 0.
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
                // The anchor is refreshed on every move without the left button, so a press always
                // starts from the latest pointer and margin.
                _origY = pos.Y;
                _origX = pos.X;
                _origTop = this.BdrContainer.Margin.Top;
                _origLeft = this.BdrContainer.Margin.Left;
            }
        }
    }
}
