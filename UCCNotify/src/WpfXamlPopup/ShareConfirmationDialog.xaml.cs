using System.Windows;

namespace ShareConfirmation
{
    /// <summary>
    /// Asks before a share starts; SaveAnswerStatus tells whether the answer is to be remembered.
    /// </summary>
    public partial class ShareConfirmationDialog : Window
    {
        public bool SaveAnswerStatus
        {
            get { return uiSaveAnswer.IsChecked == true; }
        }

        public ShareConfirmationDialog()
        {
            InitializeComponent();
        }

        private void uiShare_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }
    }
}
