using System.Windows;

namespace SOLDERA.NormalizeBI.ConfigurationWizard.Util
{
    public enum MessageBoxType { OK, YesNo }

    /// <summary>A modal message with OK or Yes/No; DialogResult is true for OK and Yes.</summary>
    public partial class Message : Window
    {
        public Message(string title, string text, MessageBoxType type)
        {
            InitializeComponent();
            Title = title;
            txtMessage.Text = text;
            if (type == MessageBoxType.OK)
            {
                btnYes.Content = "OK";
                btnNo.Visibility = Visibility.Collapsed;
            }
        }

        private void btnYes_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }
    }
}
