/*
 * Code-behind for the installer window: it caches its InstallerWindowViewModel and forwards folder
 * browsing, install clicks and feature double-clicks to it.
 */
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;
using MahApps.Metro.Controls;
using System;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;
using System.Windows.Shell;
using System.Windows.Interop;

namespace GalsaRex
{
    public partial class InstallerWindow : MetroWindow
    {
        InstallerWindowViewModel _dataContext;

        public InstallerWindow()
        {
            // Subscribed before InitializeComponent so a DataContext assigned during or after it
            // is cached in _dataContext; the cast throws for any other non-null type.
            this.DataContextChanged += OnDataContextChanged;
            InitializeComponent();
        }

        private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            _dataContext = (InstallerWindowViewModel)base.DataContext;
        }

        private void OnOpenPath(object sender, RoutedEventArgs e)
        {
            var viewModel = base.DataContext as InstallerWindowViewModel;

            var dialog = new System.Windows.Forms.FolderBrowserDialog();

            var folder = viewModel.InstallFolder;
            if (!string.IsNullOrWhiteSpace(folder))
            {
                // Opens the dialog at the current folder when one is set.
                dialog.SelectedPath = folder;
            }
            if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                viewModel.InstallFolder = dialog.SelectedPath;
            }
        }

        private void OnInstall(object sender, RoutedEventArgs e)
        {
            _dataContext.Install();
        }

        private void Root_ContentRendered(object sender, EventArgs e)
        {
            this.InvalidateVisual();
        }

        private void OnFeatureDoubleClick (object sender, MouseButtonEventArgs e)
        {
            // Only the left button triggers mass selection.
            if(e.ChangedButton != MouseButton.Left)
            {
                return;
            }

            var checkbox = sender as CheckBox;

            if (checkbox == null)
            {
                return;
            }

            // The checkbox's current state, with null counted as unchecked, is applied to the mass
            // selection.
            var value = (checkbox.IsChecked == true);

            _dataContext.MassSelectFeatures(checkbox.DataContext as FeatureViewModel, value);

            // Marks the double-click as handled so it stops routing further.
            e.Handled = true;
        }
    }
}
