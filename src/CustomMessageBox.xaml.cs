/*
 * A modal yes/no/cancel dialog: the static Show builds the window with the message text and a
 * default button, blocks in ShowDialog, then returns the Result that a click handler recorded. The
 * default button is kept in a dependency property and is applied as keyboard focus once the window
 * has loaded.
 */
using System.Windows;

namespace SelviNo
{
    public partial class CustomMessageBox : Window
    {
        public static readonly DependencyProperty DefaultButtonProperty =
            DependencyProperty.Register("DefaultButton", typeof(MessageBoxResult), typeof(CustomMessageBox), new PropertyMetadata(MessageBoxResult.None));

        public enum CustomMessageBoxButton
        {
            Yes,
            No,
            Cancel
        }

        public MessageBoxResult DefaultButton
        {
            get { return (MessageBoxResult)GetValue(DefaultButtonProperty); }
            set { SetValue(DefaultButtonProperty, value); }
        }

        /// <summary>
        /// Stays MessageBoxResult.None, the enum's default, if the window closes without any click
        /// handler running, so Show can return None.
        /// </summary>
        public MessageBoxResult Result { get; private set; }

        private void YesButton_Click(object sender, RoutedEventArgs e)
        {
            Result = MessageBoxResult.Yes;
            // Setting DialogResult closes the modal window and lets ShowDialog in Show return.
            DialogResult = true;
        }

        private void NoButton_Click(object sender, RoutedEventArgs e)
        {
            Result = MessageBoxResult.No;
            DialogResult = false;
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
 {
            Result = MessageBoxResult.Cancel;
            DialogResult = false;
 }

        public CustomMessageBox(string message, MessageBoxResult defaultButton)
        {
            DefaultButton = defaultButton;
            InitializeComponent();
            MessageText.Text = message;

            // Focus is deferred to Loaded so the buttons are part of the loaded visual tree when
            // Focus is called.
            Loaded += (s, e) => ApplyDefaultVisual();
        }

        private void Yes_Click(object sender, RoutedEventArgs e)
        {
            Result = MessageBoxResult.Yes;
            DialogResult = false;
        }

        private void No_Click(object sender, RoutedEventArgs e)
        {
            Result = MessageBoxResult.No;
            DialogResult = false;
        }

        public static MessageBoxResult Show(string message, MessageBoxResult defaultButton = MessageBoxResult.Cancel)
        {
            var msgBox = new CustomMessageBox(message, defaultButton);
            msgBox.ShowDialog();
            return msgBox.Result;
        }

        private void ApplyDefaultVisual()
        {
            // For Cancel, None or any other value, no button is given focus here.
            switch (DefaultButton)
            {
                case MessageBoxResult.Yes:
                    YesButton.Focus();
                    break;
                case MessageBoxResult.No:
                    NoButton.Focus();
                    break;
                case MessageBoxResult.Cancel:
                    break;
            }
        }
    }
}
