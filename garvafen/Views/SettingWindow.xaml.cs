/*
 * Hosts the settings window and mirrors the view model's UpgradeState through a two-way bound
 * dependency property, so code holding the window can push a value into the view model. Once set
 * up, it announces through the MvvmLight default messenger that the settings page is open.
 */
using garvafen.Model;
using static garvafen.Model.StateChangedMessage;
using Messenger = GalaSoft.MvvmLight.Messaging.Messenger;
using Newtonsoft.Json;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

#pragma warning disable IDE1006

namespace garvafen.Views
{
    /// <summary>
    /// SettingWindow.xaml에 대한 상호 작용 논리
    /// </summary>
    public partial class SettingWindow : Window
    {
        public static readonly DependencyProperty UpgradeStateProperty =
            DependencyProperty.Register("UpgradeState", typeof(Int32), typeof(SettingWindow), new PropertyMetadata(0));

        public SettingWindow(Window owner)
        {
            Owner = owner;

            InitializeComponent();
            // The path resolves against the window's DataContext, and TwoWay copies writes to
            // UpgradeState back into the view-model property.
            this.SetBinding(SettingWindow.UpgradeStateProperty, new Binding(nameof(ViewModel.SettingViewModel.UpgradeState)) { Mode = BindingMode.TwoWay });

            
            Messenger.Default.Send(new SettingPageOpenMessage(true));
        }

        public Int32 UpgradeState
        {
            get
            {
                return (int)GetValue(SettingWindow.UpgradeStateProperty);
            }
            set
            {
                SetValue(SettingWindow.UpgradeStateProperty, value);
            }
        }

        public void TriggerUpgradeState()
        {   

            // Through the two-way binding, the view model's UpgradeState becomes 1 as well.
            UpgradeState = 1;
        }
    }
}
