using System.Windows.Controls;

namespace tray.Pages
{
    /// <summary>
    /// Interaction logic for OnSiteDetectionPage.xaml: tells the user that this machine is on-site.
    /// </summary>
    public partial class OnSiteDetectionPage : Page
    {
        public OnSiteDetectionPage()
        {
            InitializeComponent();
        }
    }
}
