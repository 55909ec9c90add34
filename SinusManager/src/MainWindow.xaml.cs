using SinusManager.Model;
using SinusManager.ViewModel;
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Input;

namespace SinusManager
{
    /// <summary>
    /// The program's window. It holds the start page and the main page and shows one of them.
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Owner of every dialog; set first, because loading the settings already moves this window.
        /// </summary>
        public static MainWindow instance;

        public MainWindow()
        {
            instance = this;
            // The pages read MainViewModel.instance in their constructors, so it is built before
            // InitializeComponent creates them.
            new MainViewModel();
            // Loads the shipped inverter definitions; this fills TORLERIOSinus.Versions.
            FileManager.ReadSinusXml();
            InitializeComponent();
            // After InitializeComponent, whose Width and Height would replace the saved size.
            MainViewModel.instance.Load();
            DataContext = MainViewModel.instance;
            MainViewModel.instance.ClearParamPageEvent += mainPage.ClearFrame;
            MainViewModel.instance.GoToMainPageEvent += GoToMainPage;
            MainViewModel.instance.GoToStartPageEvent += GoToStartPage;
        }

        public Point Location
        {
            get { return new Point(Left, Top); }
            set { Left = value.X; Top = value.Y; }
        }

        public Size Size
        {
            get { return new Size(Width, Height); }
            set { Width = value.Width; Height = value.Height; }
        }

        private void GoToMainPage(object sender, EventArgs e)
        {
            startPage.Visibility = Visibility.Collapsed;
            mainPage.Visibility = Visibility.Visible;
        }

        private void GoToStartPage(object sender, EventArgs e)
        {
            mainPage.Visibility = Visibility.Collapsed;
            startPage.Visibility = Visibility.Visible;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Initialize may show a message box, which needs this window shown as its owner.
            ComPortManager.Initialize();
        }

        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
            ComPortManager.KeyDown(sender, e);
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            MainViewModel.instance.SettingsVM.SaveWindowSettings();
            ComPortManager.Gateway.Stop();
        }
    }
}
