using System.Windows;

namespace UCCNotify.UI
{
    /// <summary>
    /// Covers the room's screen with the meeting text.
    /// </summary>
    public partial class CoverScreen : Window
    {
        public string InfoText
        {
            get { return uiInfoText.Text; }
            set { uiInfoText.Text = value; }
        }

        public CoverScreen()
        {
            InitializeComponent();
        }
    }
}
