/*
 * Shows a horizontal bar of parameter tab buttons bound to the shared MainViewModel, and adds left
 * and right arrow buttons when the tabs do not fit. The total tab width is measured once, on load,
 * into realWidth, and every size change compares the control's width with that cached value. The
 * arrow handlers ask HelpFunctions.GetVisibleItems which tabs are currently visible and bring the
 * neighbour just outside that range into view.
 */
using SinusManager.Help;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace SinusManager.View
{

    public partial class ParamTabBarV : UserControl
    {
        int realWidth = 0;
        public ParamTabBarV()
        {
            DataContext = ViewModel.MainViewModel.instance;
            InitializeComponent();
        }

        private void AdjustScrollButtons()
        {
            // When the control is wider than its tabs, the arrows collapse and the scroll area
            // takes the full width; otherwise 26 units are reserved on each side for the arrows.
            // Example: tabs totalling 300 in a 250-wide control show the arrows.
            if (ActualWidth > realWidth)
            {
                LeftButton.Visibility = Visibility.Collapsed;
                RightButton.Visibility = Visibility.Collapsed;
                scrollViewer.Margin = new Thickness(0, 0, 0, 0);
            }
            else
            {
                LeftButton.Visibility = Visibility.Visible;
                RightButton.Visibility = Visibility.Visible;
                scrollViewer.Margin = new Thickness(26, 0, 26, 0);
            }
        }

        private void UserControl_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            AdjustScrollButtons();
        }

        private void LeftButton_Click(object sender, RoutedEventArgs e)
        {
            List<Object> visibleItems = HelpFunctions.GetVisibleItems(TabButtons, scrollViewer, 
                new Thickness(12, 0, 0, 0));
            // The tab before the first visible one is scrolled into view, one tab per click; when
            // the first tab is already visible, index 0, nothing happens.
            int firstVisibleIndex = TabButtons.Items.IndexOf(visibleItems[0]);
            if (firstVisibleIndex > 0)
            {
                DependencyObject container = TabButtons.ItemContainerGenerator.ContainerFromItem(
                    TabButtons.Items[firstVisibleIndex - 1]);
                ((FrameworkElement)container).BringIntoView();
            }
        }

        private void RightButton_Click(object sender, RoutedEventArgs e)
        {
            List<Object> visibleItems = HelpFunctions.GetVisibleItems(TabButtons, scrollViewer, 
                new Thickness(12,0,0,0));
            // The tab after the last visible one is scrolled into view, so each click steps one
            // tab further.
            int lastVisibleIndex = TabButtons.Items.IndexOf(visibleItems[visibleItems.Count-1]);
            if (lastVisibleIndex < TabButtons.Items.Count - 1)
            {
                DependencyObject container = TabButtons.ItemContainerGenerator.ContainerFromItem(
                    TabButtons.Items[lastVisibleIndex + 1]);
                ((FrameworkElement)container).BringIntoView();
            }
        }

        private void TabButtons_Loaded(object sender, RoutedEventArgs e)
        {
            // Reset before summing so a repeated Loaded event does not add to the previous total.
            realWidth = 0;
            for (int i = 0; i < TabButtons.Items.Count; i++)
            {
                realWidth += (int)((FrameworkElement)TabButtons.ItemContainerGenerator.ContainerFromIndex(i)).ActualWidth;
            }
            AdjustScrollButtons();
        }
    }
}
