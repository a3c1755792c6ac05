/*
 * Shows the upload-retry popup. Its Cancel and title-bar close buttons both simply close the
 * window, without setting any result on it that a caller could read.
 */
using System.Windows;

namespace PribeTix.View
{
    /// <summary>
    /// Interaction logic for RetryUploadWindowView.xaml
    /// </summary>
    public partial class RetryUploadWindowView : Window
    {
        public RetryUploadWindowView()
        {
            InitializeComponent();
        }

        private void ButtonRetry_Click(object sender, RoutedEventArgs e)
        {
        }

        /// <summary>
        /// Event handler triggered when the user clicks the 'cancel' button in the popup window.
        /// Closes the popup window.
        /// </summary>
        private void ButtonCancel_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Event handler triggered when the user clicks the close button in the top right corner of the popup window.
        /// </summary>
        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
