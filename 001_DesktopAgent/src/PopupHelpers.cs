/*
 * Opens the app's modal popups and keeps their windows layered above a main window tagged "_MMC_".
 * Each opener builds a plain Window with that tagged window's size and position and puts one of
 * the popup controls in it, sized to the same overlay. It then styles the window with the
 * PopupModalBackground resource, tags it "_modalpopup_" and shows it modally. Whenever a popup
 * window activates, the tagged main window is raised first and every tagged popup is then raised
 * above it. Exceptions while reading windows are traced and replaced by default dimensions.
 */
using System;
using System.Collections.Generic;
using System.Windows;

namespace DesktopAgent
{
	/// <summary>
	/// A plain size-and-position record for a window; its fields are public and mutable.
	/// </summary>
	public class WindowDimensions
	{
		public double Width = 0;
		public double Height = 0;
		public double Top = 0;
		public double Left = 0;

		public WindowDimensions(double width, double height, double top, double left)
		{
			this.Width = width;
			this.Height = height;
			this.Top = top;
			this.Left = left;
		}
	}

	/// <summary>
	/// Some popup helper methods
	/// </summary>
	public static class PopupHelpers
	{
		/// <summary>
		/// Uses the first open window tagged "_MMC_": a maximized one reports position 0,0,
		/// otherwise its own Top/Left; with no such window, or on an exception, returns 850x650 at
		/// 0,0.
		/// </summary>
		public static WindowDimensions GetMMCDimensions()
		{
			try
			{
				foreach (Window window in Application.Current.Windows)
				{
					if ("_MMC_".Equals(window.Tag))
					{
						WindowDimensions dims;
						if (window.WindowState == WindowState.Maximized)
						{
							dims = new WindowDimensions(window.ActualWidth, window.ActualHeight, 0, 0);
						}
						else
						{
							dims = new WindowDimensions(window.ActualWidth, window.ActualHeight, window.Top, window.Left);
						}
						return dims;
					}
				}
			}
			catch (Exception ex)
			{
				PelleNex.GTrace.TraceI("[PopupHelpers]GetMMCDimensions: " + ex.ToString());
			}
			return new WindowDimensions(850, 650, 0, 0);//-- default values
		}

		/// <summary>
		/// Measures the given window the same way; on an exception it returns all zeros instead of
		/// the 850x650 default.
		/// </summary>
		public static WindowDimensions GetMMCDimensions(Window window)
		{
			try
			{				
				WindowDimensions dims;
				if (window.WindowState == WindowState.Maximized)
				{
					dims = new WindowDimensions(window.ActualWidth, window.ActualHeight, 0, 0);
				}
				else
				{
					dims = new WindowDimensions(window.ActualWidth, window.ActualHeight, window.Top, window.Left);
				}
				
				return dims;
			}
			catch (Exception ex)
			{
				PelleNex.GTrace.TraceI("[PopupHelpers]GetMMCDimensions: " + ex.ToString());
			}
			return new WindowDimensions(0, 0, 0, 0);//-- default values
		}
		
		/// <summary>
		/// Raises every window tagged "_modalpopup_": setting Topmost to true and then false lifts
		/// it to the front without pinning it there.
		/// </summary>
		public static void BringAnyOpenPopupsToTheFront()
		{
			try
			{
				foreach (Window window in Application.Current.Windows)
				{
					if ("_modalpopup_".Equals(window.Tag))
					{
						window.Topmost = true;
						window.Topmost = false;
						window.Focus();
					}
				}				
			}
			catch (Exception ex)
			{
				PelleNex.GTrace.TraceI("[ManagementConsole]WindowActivated: " + ex.ToString());
			}			
		}
		
		/// <summary>
		/// Activated handler for popups: raises the first "_MMC_" window and then re-raises the
		/// popups, so they end up above it; in the reverse order the main window would cover them.
		/// </summary>
		public static void DisplayMMCBehindThisPopup(Object sender, EventArgs e)
		{
			try
			{
				foreach (Window window in Application.Current.Windows)
				{
					if ("_MMC_".Equals(window.Tag))
					{						
						window.Topmost = true;//-- display it on top
						window.Topmost = false;
						window.Focus();//-- try to focus it
						break;
					}
				}
				BringAnyOpenPopupsToTheFront();
			}
			catch (Exception ex)
			{
				PelleNex.GTrace.TraceI("[ManagementConsole]WindowActivated: " + ex.ToString());
			}
		}
		
		/// <summary>
		/// Explicit values 1 to 3; the popup controls treat any value other than error or question
		/// as info.
		/// </summary>
		public enum PopupAlertTypes { error = 1, info = 2, question = 3 };

		public static void Alert(PopupAlertTypes type, string title, string message, string buttonText)
		{
			AlertCall(type, title, message, buttonText, null);
		}

		public static void Alert(PopupAlertTypes type, string title, string message, string buttonText, Action okCallBack)
		{
			AlertCall(type, title, message, buttonText, okCallBack);
		}

		/// <summary>
		/// Shared by both Alert overloads; a null callback makes the button only close the window.
		/// </summary>
		private static void AlertCall(PopupAlertTypes type, string title, string message, string buttonText, Action okCallBack)
		{
			Window win = new Window();

			// The popup window covers the main window's area, and the control receives the same
			// size to center and clamp its box.
			WindowDimensions dims = GetMMCDimensions();

			win.Width = dims.Width;
			win.Height = dims.Height;
			win.Top = dims.Top;
			win.Left = dims.Left;

			win.Title = title;
			win.Content = new PopupAlertUserControl(type, dims.Width, dims.Height, title, message, buttonText, okCallBack);
            win.Style = Application.Current.FindResource("PopupModalBackground") as Style;
            win.Tag = "_modalpopup_";
            win.Activated += new EventHandler(DisplayMMCBehindThisPopup);
			// ShowDialog blocks until the window closes, for example after the button has run its
			// callback.
			win.ShowDialog();
		}

		public static void Confirm(PopupAlertTypes type, string title, string message, string buttonYesText, string buttonNoText, Action yesCallBack)
		{
			Window win = new Window();

			WindowDimensions dims = GetMMCDimensions();

			win.Width = dims.Width;
			win.Height = dims.Height;
			win.Top = dims.Top;
			win.Left = dims.Left;

			win.Title = title;
			win.Content = new PopupConfirmUserControl(type, dims.Width, dims.Height, title, message, buttonYesText, buttonNoText, yesCallBack);
            win.Style = Application.Current.FindResource("PopupModalBackground") as Style;
            win.Tag = "_modalpopup_";
            win.Activated += new EventHandler(DisplayMMCBehindThisPopup);
			win.ShowDialog();
		}

		/// <summary>
		/// Measures the given window instead of searching for the "_MMC_" one; if that measurement
		/// fails, the popup window has zero size.
		/// </summary>
		public static void Confirm(Window Parent, PopupAlertTypes type, string title, string message, string buttonYesText, string buttonNoText, Action yesCallBack)
		{
			Window win = new Window();

			WindowDimensions dims = GetMMCDimensions(Parent);

			win.Width = dims.Width;
			win.Height = dims.Height;
			win.Top = dims.Top;
			win.Left = dims.Left;

			win.Title = title;
			win.Content = new PopupConfirmUserControl(type, dims.Width, dims.Height, title, message, buttonYesText, buttonNoText, yesCallBack);
            win.Style = Application.Current.FindResource("PopupModalBackground") as Style;
            win.Tag = "_modalpopup_";
            win.Activated += new EventHandler(DisplayMMCBehindThisPopup);
			win.ShowDialog();
		}

		public static Window TextInputAlert(string title, string message, string buttonSaveText, string buttonCancelText, Action<string> saveCallBack)
		{
			Window win = new Window();

			WindowDimensions dims = GetMMCDimensions();

			win.Width = dims.Width;
			win.Height = dims.Height;
			win.Top = dims.Top;
			win.Left = dims.Left;

			win.Title = title;
			win.Content = new PopupTextInputUserControl(dims.Width, dims.Height, title, message, buttonSaveText, buttonCancelText, saveCallBack);
            win.Style = Application.Current.FindResource("PopupModalBackground") as Style;
            win.Tag = "_modalpopup_";
            win.Activated += new EventHandler(DisplayMMCBehindThisPopup);
			win.ShowDialog();

			// Returned only after ShowDialog ends, so the window is already closed when the caller
			// receives it.
			return win;
		}

		/// <summary>
		/// buttonSaveText becomes the caption of the picker's Select button.
		/// </summary>
		public static Window FolderBrowser(List<TreeItem> rootPaths, string buttonSaveText, string buttonCancelText, Action<string> selectCallBack, Func<string, List<TreeItem>> expandFolderCallBack)
		{
			Window win = new Window();

			WindowDimensions dims = GetMMCDimensions();

			win.Width = dims.Width;
			win.Height = dims.Height;
			win.Top = dims.Top;
			win.Left = dims.Left;

			win.Content = new PopupFolderBrowserUserControl(dims.Width, dims.Height, rootPaths, buttonSaveText, buttonCancelText, selectCallBack, expandFolderCallBack);
            win.Style = Application.Current.FindResource("PopupModalBackground") as Style;
            win.Tag = "_modalpopup_";
            win.Activated += new EventHandler(DisplayMMCBehindThisPopup);
			win.ShowDialog();

			return win;
		}
	}
}
