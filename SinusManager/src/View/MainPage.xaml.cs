/*
 * Shows the main page, with a vertical list of port tabs beside a content frame, bound to the
 * shared MainViewModel. The summed height of the tab containers is cached in realHeight and
 * compared with the frame's height to decide whether the up and down scroll buttons appear. The
 * cache is refreshed on load and on each change to the tab list, while resizing only repeats the
 * comparison.
 */
using CommunityToolkit.Mvvm.Input;
using System;
using System.Collections.Specialized;
using System.Windows;
using System.Windows.Controls;


namespace SinusManager.View
{
    public partial class MainPage : UserControl
    {
        private int realHeight = 0;
        public MainPage()
        {
            // Set before InitializeComponent so bindings created while the XAML loads resolve
            // against the shared view model.
            DataContext = ViewModel.MainViewModel.instance;
            InitializeComponent();
            // Each click moves the tab list 18 units; bindings to these dependency properties pick
            // up the commands assigned here.
            UpPortTabCmd = new RelayCommand(() => UpPortTab());
            DownPortTabCmd = new RelayCommand(() => DownPortTab());
            ((INotifyCollectionChanged)PortTabs.Items).CollectionChanged += 
                new NotifyCollectionChangedEventHandler(PortTabs_CollectionChanged);
        }

        private void BackHomeBTN_Click(object sender, RoutedEventArgs e)
        {
            ViewModel.MainViewModel.instance.GoToStartPage();

        }

        public void ClearFrame(object sender, EventArgs e)
        {
            // SetCurrentValue keeps the frame's binding, so the next opened tab shows again.
            if (pageFrame != null)
                pageFrame.SetCurrentValue(ContentControl.ContentProperty, null);
        }
    

        private void UpPortTab()
        {
            PortTabScroll.ScrollToVerticalOffset(PortTabScroll.VerticalOffset - 18);
        }

        private void DownPortTab()
        {
            PortTabScroll.ScrollToVerticalOffset(PortTabScroll.VerticalOffset + 18);
        }

        private void AdjustScrollButtons()
        {
            // Example: three tabs 20 high give realHeight 60; with a frame 100 high, 100 > 60, so
            // the buttons collapse and the list starts 33 from the top. When the frame is equal or
            // shorter, the buttons show and the margin grows by 18 at the top and 18 at the
            // bottom.
            if (pageFrame.ActualHeight > realHeight)
            {
                UpPortTabButton.Visibility = Visibility.Collapsed;
                DownPortTabButton.Visibility = Visibility.Collapsed;
                PortTabScroll.Margin = new Thickness(0, 33, 0, 0);
            }
            else
            {
                UpPortTabButton.Visibility = Visibility.Visible;
                DownPortTabButton.Visibility = Visibility.Visible;
                PortTabScroll.Margin = new Thickness(0, 51, 0, 18);
            }
        }

        private void CalculateRealHeight()
        {
            // Outside the MAINPAGE state realHeight is left as it was, so tab changes made while
            // another page is shown are not measured.
            if (ViewModel.MainViewModel.instance.AppState == ViewModel.AppState.MAINPAGE)
            {
                realHeight = 0;
                for (int i = 0; i < PortTabs.Items.Count; i++)
                {
                    // Sums the rendered height of every port tab container; a container that is
                    // not generated yet (a port just added) counts as 0.
                    realHeight += (int)((PortTabs.ItemContainerGenerator.ContainerFromIndex(i) as FrameworkElement)?.ActualHeight ?? 0);
                }
            }
        }

        private void PortTabScroll_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            AdjustScrollButtons();
        }

        private void PortTabScroll_Loaded(object sender, RoutedEventArgs e)
        {
            CalculateRealHeight();
            AdjustScrollButtons();
        }
        private void PortTabs_CollectionChanged(object sender,NotifyCollectionChangedEventArgs e)
        {
            CalculateRealHeight();
            AdjustScrollButtons();
        }

        /// <summary>
        /// Registered as a dependency property so the XAML buttons can bind to it; it is null until
        /// the constructor assigns it.
        /// </summary>
        public static readonly DependencyProperty UpPortTabCmdProperty =
            DependencyProperty.Register("UpPortTabCmd",
                typeof(RelayCommand), typeof(MainPage), new UIPropertyMetadata(null));

        public RelayCommand UpPortTabCmd
        {
            get { return (RelayCommand)GetValue(UpPortTabCmdProperty); }
            set { SetValue(UpPortTabCmdProperty, value); }
        }
        public static readonly DependencyProperty DownPortTabCmdProperty =
            DependencyProperty.Register("DownPortTabCmd",
                typeof(RelayCommand), typeof(MainPage), new UIPropertyMetadata(null));
        public RelayCommand DownPortTabCmd
        {
            get { return (RelayCommand)GetValue(DownPortTabCmdProperty); }
            set { SetValue(DownPortTabCmdProperty, value); }
        }
    }
}
