/*
 * Asks the user to confirm a logout and records the answer in UserWantsToLogOut. All three buttons
 * set the flag and close the window. A caller reads the flag after the window has closed. The flag
 * starts as false, so closing the window any other way counts as a cancel.
 */
using System.Windows;

namespace PribeTix.View
{
    /// <summary>
    /// Interaction logic for LogoutWindowView.xaml
    /// </summary>
    public partial class LogoutWindowView : Window
    {
        /// <summary>
        /// Starts as false, so the answer is no unless ButtonSave_Click runs.
        /// </summary>
        private bool _userWantsToLogOut;

        public LogoutWindowView()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Returns true if user confirms the message
        /// Returns false if user cancels the message
        /// </summary>
        public bool UserWantsToLogOut
        {
            get => _userWantsToLogOut;
            set
            {
                // Assigns only when the value differs and raises nothing, so this behaves like a
                // plain assignment.
                if (value != _userWantsToLogOut)
                {
                    _userWantsToLogOut = value;
                }
            }
        }

        /// <summary>
        /// Event handler triggered when the user clicks the "Save" button in the confirmation popup for logging out.
        /// Sets the <see cref="UserWantsToLogOut"/> property to true and closes the popup window.
        /// </summary>
        private void ButtonSave_Click(object sender, RoutedEventArgs e)
        {
            UserWantsToLogOut = true;
            Close();
        }

        /// <summary>
        /// Event handler triggered when the user clicks the "Cancel" button in the confirmation popup for logging out.
        /// Sets the <see cref="UserWantsToLogOut"/> property to false and closes the popup window.
        /// </summary>
        private void ButtonCancel_Click(object sender, RoutedEventArgs e)
        {
            UserWantsToLogOut = false;
            Close();
        }


        /// <summary>
        /// Event handler triggered when the user clicks the close button in the top right corner of the popup window.
        /// Sets the <see cref="UserWantsToLogOut"/> property to false and closes the popup window, which is same as using the 'Cancel' Button.
        /// </summary>
        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            UserWantsToLogOut = false;
            Close();
        }
    }
}
