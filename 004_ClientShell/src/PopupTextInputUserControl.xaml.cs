/*
 * Code-behind for a draggable text-input box drawn inside a larger popup window. A constructor
 * records the parent area, sets the box size, works out how far the box may travel, centres it
 * through its margin and fills in the label, text and button captions. While the left button is
 * up, mouse moves record an anchor point; while it is down, moves shift the box by the distance
 * from that anchor, clamped to the parent area. Save hands the current text to the callback and
 * then closes the hosting window, while Cancel only closes it.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;

namespace ClientShell
{
	/// <summary>
	/// Interaction logic for PopupTextInputUserControl.xaml
	/// </summary>
	public partial class PopupTextInputUserControl : UserControl
	{
		/// <summary>
		/// The non-default constructors overwrite these defaults; a value of -1 marks drag anchors
		/// that are not yet recorded.
		/// </summary>
		private double _parentWidth = 450;
		private double _parentHeight = 300;
		private int _width = 450;
		private int _height = 300;
		/// <summary>
		/// Largest left and top margins that still keep the box inside the parent area.
		/// </summary>
		private double _maxLeft = 450;
		private double _maxTop = 300;
		private double _origY = -1;
		private double _origX = -1;
		private double _origTop = -1;
		private double _origLeft = -1;
		private string _label = "";
		private string _input = "";
		private string _buttonText = "";

		private Action<string> SaveCallBack = null;

		public PopupTextInputUserControl()
		{
			InitializeComponent();
		}

		public PopupTextInputUserControl(double parentWidth, double parentHeight, string title, string message, string buttonYesText, string buttonNoText, Action<string> saveCallBack)
		{
			InitializeComponent();
			_parentWidth = parentWidth;
			_parentHeight = parentHeight;
			// Setting PopupWidth or PopupHeight also resizes BdrContainer, so InitializeComponent
			// has to run first.
			this.PopupWidth = 450;
			this.PopupHeight = 200;
			// Example: an 850-wide parent with the 450-wide box allows left margins up to 400.
			_maxLeft = _parentWidth - _width;
			_maxTop = _parentHeight - _height;
			_origY = -1;
			_origX = -1;
			_origTop = -1;
			_origLeft = -1;
			// Centres the box: an 850 by 650 parent with a 450 by 200 box gives a margin of 200
			// left and 225 top.
			this.BdrContainer.Margin = new Thickness((_parentWidth - PopupWidth) / 2, (_parentHeight - PopupHeight) / 2, 0, 0);
			this.PopupLabel = title;
			this.PopupInput = message;
			this.PopupSaveButtonText = buttonYesText;
			this.PopupNoButtonText = buttonNoText;
			SaveCallBack = saveCallBack;
		}

		/// <summary>
		/// Same steps as the constructor above, but with a box size chosen by the caller, which
		/// also sets the travel limits.
		/// </summary>
		public PopupTextInputUserControl(double parentWidth, double parentHeight, int width, int height, string title, string message, string buttonYesText, string buttonNoText, Action<string> saveCallBack)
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
			this.BdrContainer.Margin = new Thickness((_parentWidth - PopupWidth) / 2, (_parentHeight - PopupHeight) / 2, 0, 0);
			this.PopupLabel = title;
			this.PopupInput = message;
			this.PopupSaveButtonText = buttonYesText;
			this.PopupNoButtonText = buttonNoText;
			SaveCallBack = saveCallBack;
		}

		public int PopupWidth
		{
			get { return _width;  }
			set { _width = value; this.BdrContainer.Width = _width; }
		}
		public int PopupHeight
		{
			get { return _height; }
			set { _height = value; this.BdrContainer.Height = _height; }
		}
		public string PopupLabel 
		{ 
			get  { return _label;  }
			set { _label = value; TxtLabel.Text = _label; }
		}
		public string PopupInput 
		{
			// Reads back from the text box, so it returns what the user typed rather than the
			// value passed in.
			get {  return TxtInput.Text; }
			set { _input = value; TxtInput.Text = _input; }
		}
		public string PopupSaveButtonText
		{
			get { return _buttonText; }
			set { _buttonText = value; BtnSave.Content = _buttonText; }
		}
		public string PopupNoButtonText
		{
			get { return _buttonText; }
			set { _buttonText = value; BtnCancel.Content = _buttonText; }
		}
		private void BtnSave_Click(object sender, RoutedEventArgs e)
		{
			// The callback may be null; the window closes either way.
			if (SaveCallBack != null)
				SaveCallBack(this.PopupInput );
			CloseWin();

		}

		/// <summary>
		/// Finds the hosting window through the Cancel button and does nothing when the control is
		/// not inside a window.
		/// </summary>
		private void CloseWin()
		{
			Window w = Window.GetWindow(this.BtnCancel);
			if (w == null)
				return;
			w.Close();
		}


		private void BtnCancel_Click(object sender, RoutedEventArgs e)
		{
			CloseWin();
		}
		private void OnMouseMove(object sender, MouseEventArgs e)
		{
			Point p = Mouse.GetPosition(this);
			if (e.LeftButton == MouseButtonState.Pressed)
			{
				double yDiff = p.Y - _origY;
				double xDiff = p.X - _origX;
				double newLeft = _origLeft + xDiff;
				double newTop = _origTop + yDiff;
				

				// Clamps the position to the parent area. Example: with anchor X at 100, original
				// left at 150 and the pointer at 500, newLeft is 550, which is cut to a _maxLeft
				// of 400 for an 850-wide parent.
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
				// While the button is up, every move refreshes the anchor, so a drag starts from
				// wherever the pointer was last seen.
				_origY = p.Y;
				_origX = p.X;
				_origTop = BdrContainer.Margin.Top;
				_origLeft = BdrContainer.Margin.Left;
			}
		}

		
	}
}
