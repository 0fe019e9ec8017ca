/*
 * Builds and shows the shell's modal popups and keeps their stacking order tied to the main
 * console window. Every popup is a bare WPF window sized and placed over the window tagged "_MMC_"
 * (or over a given window). It holds an alert, confirm, text-input or folder-browser user control,
 * takes its style from the PopupModalBackground resource and is tagged "_modalpopup_". When a
 * popup activates, its handler raises the console window and then every tagged popup, so the
 * console sits directly behind the dialogs. Each show call blocks in ShowDialog until its popup
 * closes.
 */
using PelleNex;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Threading;

namespace ClientShell
{
	public static class PopupHelpers
	{

		/// <summary>
		/// Scans the application's windows for the first one tagged "_MMC_" and returns its actual
		/// size with its Top and Left, or with a zero origin when it is maximized. If no such
		/// window exists or the scan throws, the result is an 850 by 650 area at the origin.
		/// </summary>
		public static WindowDimensions GetMMCDimensions()
		{
			try
			{
				foreach (System.Windows.Window w in App.Current.Windows)
				{
						if ("_MMC_".Equals(w.Tag))
							{
							if (w.WindowState == System.Windows.WindowState.Maximized)
							{
								return new WindowDimensions(w.ActualWidth,
															w.ActualHeight,
															0,
															0);
							}
							else
							{
								return new WindowDimensions(w.ActualWidth,
															w.ActualHeight,
															w.Top,
															w.Left);
							}
						}
				}
			}
			catch (Exception e)
			{
				GTrace.TraceI("[PopupHelpers]GetMMCDimensions: " + e.ToString());
			}
			
			return new WindowDimensions(850, 650, 0, 0);
		}


		/// <summary>
		/// Does the same measurement for a window the caller supplies. Unlike the parameterless
		/// form, any exception (for example from a null window) is traced and yields an all-zero
		/// size instead of a default area.
		/// </summary>
		public static WindowDimensions GetMMCDimensions(System.Windows.Window window)
		{
			try
			{
				if (window.WindowState == System.Windows.WindowState.Maximized)
				{
					return new WindowDimensions(window.ActualWidth,
												window.ActualHeight,
												0,
												0);
				}
				else
				{
					return new WindowDimensions(window.ActualWidth,
												window.ActualHeight,
												window.Top,
												window.Left);
				}
			}
			catch (Exception e)
			{
				GTrace.TraceI("[PopupHelpers]GetMMCDimensions: " + e.ToString());
			}

			return new WindowDimensions(0D, 0D, 0D, 0D);
		}

		/// <summary>
		/// Raises every window tagged "_modalpopup_" to the front and focuses it; when no popup is
		/// open, nothing happens.
		/// </summary>
		public static void BringAnyOpenPopupsToTheFront()
		{
			try
			{
				foreach (System.Windows.Window w in App.Current.Windows)
				{
					if ("_modalpopup_".Equals(w.Tag))
					{
						// Setting Topmost to true and then back to false lifts the window above
						// the others once, without leaving it pinned on top.
						w.Topmost = true;
						w.Topmost = false;
						w.Focus();
					}
				}
			}
			catch (Exception e)
			{
				GTrace.TraceI("[ManagementConsole]WindowActivated: " + e.ToString());
			}
		}


		/// <summary>
		/// This is the Activated handler attached to each popup. It raises only the first console
		/// window it finds, then raises all popups after it, so the popups end up above the
		/// console. Exceptions are traced and not rethrown.
		/// </summary>
		public static void DisplayMMCBehindThisPopup(object sender, EventArgs e)
		{
			try
			{
				foreach (System.Windows.Window w in App.Current.Windows)
				{
					if ("_MMC_".Equals(w.Tag))
					{
						w.Topmost = true;
						w.Topmost = false;
						w.Focus();
						break;
					}
				}

				// This must run after the console is raised, or the console would end up covering
				// the popups.
				BringAnyOpenPopupsToTheFront();
			}
			catch (Exception ex)
			{
				GTrace.TraceI("[ManagementConsole]WindowActivated: " + ex.ToString());
			}
		}

		public enum PopupAlertTypes { error=1, info=2, question=3 }
		public static void Alert(PopupAlertTypes type, string title, string message, string buttonText)
		{
			AlertCall(type, title, message, buttonText, null);

		} //end Alert

		public static void Alert(PopupAlertTypes type, string title, string message, string buttonText, Action okCallBack)
		{
			AlertCall(type, title, message, buttonText, okCallBack);
		} //end Alert


		/// <summary>
		/// Shared body of both Alert overloads; okCallBack may be null, as the four-argument
		/// overload passes it. The window covers the console area and hands that same width and
		/// height to the control so the control can lay itself out inside it.
		/// </summary>
		private static void AlertCall(PopupAlertTypes type, string title, string message, string buttonText, Action okCallBack)
		{


			System.Windows.Window b = new System.Windows.Window();
			WindowDimensions dims = GetMMCDimensions();
			b.Width = dims.Width;
			b.Height = dims.Height;
			b.Top = dims.Top;
			b.Left = dims.Left;
			b.Title = title;
			b.Content = new PopupAlertUserControl(type, dims.Width, dims.Height, title, message, buttonText, okCallBack);
			b.Style = App.Current.FindResource("PopupModalBackground") as Style;

			//if App is in darkmode, force darkmode background for this popup
			if (CommonUtils.IsWin10DarkMode())
			{
				b.Background = App.DarkModeDarkest;

			}

			// This tag lets BringAnyOpenPopupsToTheFront find the window while it is open.
			b.Tag = "_modalpopup_";
			b.Activated += new EventHandler(DisplayMMCBehindThisPopup);
			// Blocks the caller until the popup is closed.
			b.ShowDialog();


		} //end AlertCall



		/// <summary>
		/// Shows a confirm popup over the console window; yesCallBack is handed to
		/// PopupConfirmUserControl together with both button captions.
		/// </summary>
		public static void Confirm(PopupAlertTypes type, string title, string message, string buttonYesText, string buttonNoText, Action yesCallBack)
		{


			System.Windows.Window b = new System.Windows.Window();
			WindowDimensions dims = GetMMCDimensions();
			b.Width = dims.Width;
			b.Height = dims.Height;
			b.Top = dims.Top;
			b.Left = dims.Left;
			b.Title = title;
			b.Content = new PopupConfirmUserControl(type, dims.Width, dims.Height, title, message, buttonYesText, buttonNoText, yesCallBack);
			b.Style = App.Current.FindResource("PopupModalBackground") as Style;

			//if App is in darkmode, force darkmode background for this popup
			if (CommonUtils.IsWin10DarkMode())
			{
				b.Background = App.DarkModeDarkest;
					
			}

			b.Tag = "_modalpopup_";
			b.Activated += new EventHandler(DisplayMMCBehindThisPopup);
			b.ShowDialog();


		} //end Confirm

		/// <summary>
		/// Variant that measures the given Parent instead of searching for the console window. If
		/// that measurement fails, the popup gets zero width and height at the origin.
		/// </summary>
		public static void Confirm(System.Windows.Window Parent, PopupAlertTypes type, string title, string message, string buttonYesText, string buttonNoText, Action yesCallBack)
		{


			System.Windows.Window b = new System.Windows.Window();
			WindowDimensions dims = GetMMCDimensions(Parent);
			b.Width = dims.Width;
			b.Height = dims.Height;
			b.Top = dims.Top;
			b.Left = dims.Left;
			b.Title = title;
			b.Content = new PopupConfirmUserControl(type, dims.Width, dims.Height, title, message, buttonYesText, buttonNoText, yesCallBack);
			b.Style = App.Current.FindResource("PopupModalBackground") as Style;

			//if App is in darkmode, force darkmode background for this popup
			if (CommonUtils.IsWin10DarkMode())
			{
				b.Background = App.DarkModeDarkest;

			}

			b.Tag = "_modalpopup_";
			b.Activated += new EventHandler(DisplayMMCBehindThisPopup);
			b.ShowDialog();


		} //end Confirm

		/// <summary>
		/// Shows a text-input popup whose save button passes the edited text to saveCallBack. The
		/// window it returns has already closed, because ShowDialog returns only after closing.
		/// </summary>
		public static System.Windows.Window TextInputAlert(string title, string message, string buttonSaveText, string buttonCancelText, Action<string> saveCallBack)
		{
			System.Windows.Window b = new System.Windows.Window();
			WindowDimensions dims = GetMMCDimensions();
			b.Width = dims.Width;
			b.Height = dims.Height;
			b.Top = dims.Top;
			b.Left = dims.Left;
			b.Title = title;
			b.Content = new PopupTextInputUserControl(dims.Width, dims.Height, title, message, buttonSaveText, buttonCancelText, saveCallBack);
			b.Style = App.Current.FindResource("PopupModalBackground") as Style;

			//if App is in darkmode, force darkmode background for this popup
			if (CommonUtils.IsWin10DarkMode())
			{
				b.Background = App.DarkModeDarkest;

			}

			b.Tag = "_modalpopup_";
			b.Activated += new EventHandler(DisplayMMCBehindThisPopup);
			b.ShowDialog();
			return b;
		} //end TextInput


		/// <summary>
		/// Shows a folder-browser popup seeded with rootPaths; both callbacks are handed unchanged
		/// to PopupFolderBrowserUserControl. Unlike the other popups, this one gets no title.
		/// </summary>
		public static System.Windows.Window FolderBrowser(List<TreeItem> rootPaths, string buttonSaveText, string buttonCancelText, Action<string> selectCallBack, Func<string, List<TreeItem>> expandFolderCallBack)
		{
			System.Windows.Window b = new System.Windows.Window();
			WindowDimensions dims = GetMMCDimensions();
			b.Width = dims.Width;
			b.Height = dims.Height;
			b.Top = dims.Top;
			b.Left = dims.Left;
			b.Content = new PopupFolderBrowserUserControl(dims.Width, dims.Height, rootPaths, buttonSaveText, buttonCancelText, selectCallBack, expandFolderCallBack);
			b.Style = App.Current.FindResource("PopupModalBackground") as Style;

			//if App is in darkmode, force darkmode background for this popup
			if (CommonUtils.IsWin10DarkMode())
			{
				b.Background = App.DarkModeDarkest;

			}

			b.Tag = "_modalpopup_";
			b.Activated += new EventHandler(DisplayMMCBehindThisPopup);
			b.ShowDialog();
			return b;
		} //end FolderBrowser



	} //end class PopupHelpers
}
