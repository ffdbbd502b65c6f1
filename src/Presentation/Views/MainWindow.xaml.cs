/*
 * Connects the window's view model to the update service. The constructor wires the retry command,
 * binds the model, subscribes to state and progress events and then starts the update. State
 * events become UpdateStage values that choose the visible panel. Progress values are queued onto
 * the UI dispatcher. Closing the window flags the exit and cancels the service.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Reflection;
using System.Windows;
using Microsoft.Win32;
using Updater.Presentation.ViewModels;
using Updater.Services;



namespace Updater.Presentation.Views
{
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            // RetryCommand keeps references to both objects, so they are created first.
            _updater = new UpdateService();
            _model = new MainWindowViewModel();
            _model.Retry = new Commands.RetryCommand(_model, _updater);

            InitializeComponent();
            DataContext = _model;

            // Handlers are attached before StartUpdate so that events raised once the update
            // begins are not missed.
            _updater.State += OnUpdaterStateUpdate;
            _updater.Progress += OnProgressUpdate;
            _updater.StartUpdate();
        }

        private void OnProgressUpdate(int val)
        {
            // BeginInvoke queues the assignment on the UI dispatcher and returns at once, so
            // whoever raises the event does not wait for the view.
            Application.Current.Dispatcher.BeginInvoke(new Action(() =>
            {
                _model.Progress = val;
            }));
        }

        private void OnUpdaterStateUpdate(UpdateState newState)
        {
            // Once closing has started, late state events are dropped and the view model stays as
            // it was.
            if (!_exiting)
            {
                // Reboot has no case, so that state leaves the current screen unchanged.
                switch (newState)
                {
                    case UpdateState.Connect:
                        _model.Stage = UpdateStage.WaitForBlasterConnection;
                        break;
                    case UpdateState.Connected:
                        _model.Stage = UpdateStage.ConnectBlaster;
                        break;
                    case UpdateState.Update:
                        _model.Stage = UpdateStage.FirmwareUpload;
                        break;
                    case UpdateState.Done:
                        _model.Stage = UpdateStage.Done;
                        break;
                    case UpdateState.Error:
                        _model.Stage = UpdateStage.Error;
                        break;
                }
            }
        }

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // The flag is set before Cancel so that any state change reported during cancellation
            // is ignored.
            _exiting = true;
            _updater.Cancel();
        }

        private void LoadCustomFirmware_Click(object sender, RoutedEventArgs e)
        {
            var openFileDialog = new OpenFileDialog()
            {
                Multiselect = false,
                Filter = "Blaster firmware image (*.bin)|*.bin"
            };
            // ShowDialog returns a nullable bool, so only an explicit true counts as a confirmed
            // choice.
            if (openFileDialog.ShowDialog() == true)
            {
                _model.Firmware = openFileDialog.FileName;
                var stream = new FileStream(_model.Firmware, FileMode.Open, FileAccess.Read);
                _updater.SetFirmware(stream);
            }
        }

        private void LoadEmbeddedFirmware_Click(object sender, RoutedEventArgs e)
        {
            var assembly = Assembly.GetExecutingAssembly();
            var resourceStream = assembly.GetManifestResourceStream("Updater.Resources.firmware.signed.bin");
            var fileName = Path.Combine(Environment.CurrentDirectory, "zenvolix_firmware.bin");
            var openFileDialog = new OpenFileDialog()
            {
                Multiselect = false,
                Filter = "Blaster firmware image (*.bin)|*.bin"
            };
            // Cancelling the dialog returns before any stream is opened, which leaves the
            // service's firmware as it was.
            if (openFileDialog.ShowDialog() == true)
            {
                fileName = openFileDialog.FileName;
            }
            else
            {
                return;
            }

            // A path that does not exist produces a message box instead of a stream.
            if (File.Exists(fileName))
            {
                var stream = new FileStream(fileName, FileMode.Open, FileAccess.Read);
                _updater.SetFirmware(stream);
            }
            else
            {
                MessageBox.Show($"No {Path.GetFileName(fileName)} is present in {Path.GetDirectoryName(fileName)}", "No Firmware Found!", MessageBoxButton.OK);
            }
        }

        private void Error_Loaded(object sender, RoutedEventArgs e)
        {
        }

        private void Done_Loaded(object sender, RoutedEventArgs e)
        {
        }

        private readonly MainWindowViewModel _model;
        private readonly UpdateService _updater;
        /// <summary>
        /// Set once the window starts closing and never cleared.
        /// </summary>
        private bool _exiting;
    }
}
