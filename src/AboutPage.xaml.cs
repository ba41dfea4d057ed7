/*
 * Page whose back button returns to the hosting frame's previous page.
 */
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;

namespace MetroStoreUWP
{
    public sealed partial class AboutPage : Page
    {
        public AboutPage()
        {
            InitializeComponent();
        }

        void Back_Click(object sender, RoutedEventArgs e)
        {
            // Does nothing when this page is first in the frame's history.
            if (Frame.CanGoBack)
                Frame.GoBack();
        }
    }
}
