/*
 * Hosts the start area, switching its PageFrame between a start view and a settings view that are
 * each created once in the constructor and reused, in response to GoToStartEvent and
 * GoToSettingsEvent raised by the shared MainViewModel.
 */
using System.Windows.Controls;

namespace SinusManager.View
{

    public partial class StartPage : UserControl
    {
        private UserControl startFrame;
        private UserControl settingsFrame;
        public StartPage()
        {
            DataContext = ViewModel.MainViewModel.instance;
            InitializeComponent();
            startFrame = new StartFrameV();
            settingsFrame = new SettingsFrameV();
            PageFrame.Content = startFrame;
            ViewModel.MainViewModel.instance.GoToStartEvent += GoToStart;
            ViewModel.MainViewModel.instance.GoToSettingsEvent += GoToSettings;
        }
        private void GoToSettings(object sender, System.EventArgs e)
        {
            PageFrame.Content = settingsFrame;
        }
        private void GoToStart(object sender, System.EventArgs e)
        {
            PageFrame.Content = startFrame;
        }
    }
}
