/*
 * Avalonia window showing a waiting message: the constructor loads the markup and sets a fixed
 * text for the chosen message kind, and UpdateMessage can later replace it with any string. Both
 * look up the TextBlock named "txtMessage" and do nothing if it is missing.
 */
using Avalonia.Controls;

namespace DrareTia.Views
{
    public partial class ProgressWindow : Window
    {
        /// <summary>
        /// Common and any unlisted value fall to the default generic text in SetMessage.
        /// </summary>
        public enum MessageType
        {
            Common,
            WaitingWebServiceRequest,
            SendingToWebService,
            ConnectingToSignalR,
            Testing
        }

        /// <summary>
        /// Chains to Common, giving the generic waiting text.
        /// </summary>
        public ProgressWindow() : this(MessageType.Common)
        {
        }

        public ProgressWindow(MessageType messageType)
        {
            InitializeComponent();
            // Runs after InitializeComponent, since the TextBlock exists only once the markup is
            // loaded.
            SetMessage(messageType);
        }

        private void SetMessage(MessageType messageType)
        {
            var txtMessage = this.FindControl<TextBlock>("txtMessage");
            if (txtMessage == null) return;

            switch (messageType)
            {
                case MessageType.WaitingWebServiceRequest:
                    txtMessage.Text = "Web sunucudan veriler alınırken lütfen bekleyin...";
                    break;
                case MessageType.SendingToWebService:
                    txtMessage.Text = "Veriler sunucuya gönderilirken lütfen bekleyin...";
                    break;
                case MessageType.ConnectingToSignalR:
                    txtMessage.Text = "SignalR bağlantısı kuruluyor, lütfen bekleyin...";
                    break;
                case MessageType.Testing:
                    txtMessage.Text = "Bağlantı test ediliyor, lütfen bekleyin...";
                    break;
                default:
                    txtMessage.Text = "İşleminiz yapılırken lütfen bekleyin...";
                    break;
            }
        }

        /// <summary>
        /// Overwrites whatever text SetMessage chose.
        /// </summary>
        public void UpdateMessage(string message)
        {
            var txtMessage = this.FindControl<TextBlock>("txtMessage");
            if (txtMessage != null)
            {
                txtMessage.Text = message;
            }
        }
    }
}
