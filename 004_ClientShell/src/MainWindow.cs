using System.Windows;
using System.Windows.Interop;
using System.Windows.Controls;

namespace ClientShell
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            InitializeComponent();
            
        }

        public void StartMainWnd()
        {
            Visibility = Visibility.Hidden;
            WindowsClientShell.WCShellControl.StartClient(this);
        }

        private void myWindow_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
                   
        }

        public void OnClose()
        {
            Close();
        }
        public void HideMain()
        {
            Visibility = Visibility.Hidden;
        }

        public void LoadCommandInterface()
        {
          
        }

    }
}
