using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace tray
{
    /// <summary>
    /// Interaction logic for ErrorWindow.xaml
    /// </summary>
    public partial class ErrorWindow : Window
    {
        public ErrorWindow()
        {
            InitializeComponent();
        }

        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        public void SetErrorMessageText(String message)
        {
            // A null message throws here. Past 256 characters the text is capped at 700 wide so
            // it wraps; shorter text stays unwrapped because SizeToContent lets the window grow
            // to its width.
            if (message.Count() > 256)
            {
                ErrorMessageTextBox.MaxWidth = 700;
                ErrorMessageTextBox.Text = message;
            }
            else
            {
                ErrorMessageTextBox.Text = message;
            }        
        }
    }
}
