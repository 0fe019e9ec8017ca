/*
 * Shows a Page that implements MMCDialogPageInterface in a modal window with an icon and a title.
 * The page gets a back reference and its show hooks run before the frame navigates to it.
 * ShowModal blocks until the page sets DialogResult or the window is closed.
 */
using System.Windows;
using System.Windows.Controls;
using PelleNex;

namespace ClientShell
{
    public partial class ModalWindow : Window
    {
        // ----------------------------------------
        // private variables
        // ----------------------------------------
        private Page mPage = null;
        private MMCDialogPageInterface mMMCPage = null;


        // ----------------------------------------
        // constructor / destructor
        // ----------------------------------------
        public ModalWindow(string ModalIcon, string ModalTitle, Page p, int w, int h)
        {
            InitializeComponent();
            this.DataContext = MMCStyleBase.StyleContext;
            // set properties
            MIcon.Text = ModalIcon;
            MTitle.Text = ModalTitle;
            // create MMC page
            mPage = p;
            // The cast throws InvalidCastException if the page does not implement
            // MMCDialogPageInterface.
            mMMCPage = (MMCDialogPageInterface)p;
            // setup window and frame
            Width = w;
            Height = h;

            // With this reference set first, the page's buttons can close the window by setting
            // DialogResult.
            mMMCPage.ParentModal = this;
            mMMCPage.OnBeforePageShow();
            mMMCPage.OnAfterPageShow();

            PageFrame.Navigate(p);
        }

        // ----------------------------------------
        // public methods
        // ----------------------------------------
        public void CloseWithResult(bool r)
        {
            DialogResult = r;
        }

        public static bool ShowModal(string ModalIcon, string ModalTitle, Page p, int w, int h, Window Owner)
        {
            ModalWindow window = new ModalWindow(ModalIcon, ModalTitle, p, w, h);
            window.Owner = Owner;
            // Closing without setting DialogResult makes ShowDialog return false, so Value always
            // has a result.
            return window.ShowDialog().Value;
        }
    }
}
