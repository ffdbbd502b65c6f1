/*
 * Holds the state the main window binds to and raises PropertyChanged for a property only when its
 * value actually changes. Stage drives both the visible panel and the derived IsBlasterConnected
 * flag.
 */
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using System.Windows.Input;

namespace Updater.Presentation.ViewModels
{
    [SuppressMessage("ReSharper", "InconsistentNaming")]
    [SuppressMessage("ReSharper", "RedundantNameQualifier")]
    internal class MainWindowViewModel : INotifyPropertyChanged
    {
        public string Firmware
        {
            get => _firmware;
            set
            {
                if (value != _firmware)
                {
                    _firmware = value;
                    NotifyPropertyChanged(nameof(Firmware));
                }
            }
        }

        /// <summary>
        /// Relies on UpdateStage member order: true from ConnectBlaster through Done, and false
        /// while waiting for a connection or on Error.
        /// </summary>
        public bool IsBlasterConnected => Stage >= UpdateStage.ConnectBlaster && Stage != UpdateStage.Error;

        public UpdateStage Stage
        {
            get => _stage;
            set
            {
                if (value != _stage)
                {
                    _stage = value;
                    // IsBlasterConnected has no setter of its own, so its change is announced here
                    // whenever Stage moves.
                    NotifyPropertyChanged(nameof(Stage));
                    NotifyPropertyChanged(nameof(IsBlasterConnected));
                }
            }
        }

        public ICommand Retry
        {
            get => _retry;
            set
            {
                if (value != _retry)
                {
                    _retry = value;
                    NotifyPropertyChanged(nameof(Retry));
                }
            }
        }

        public int Progress
        {
            get => _progress;
            set
            {
                if (value != _progress)
                {
                    _progress = value;
                    NotifyPropertyChanged(nameof(Progress));
                }
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// CallerMemberName fills in the caller's name only when no argument is given; every setter
        /// here passes nameof explicitly.
        /// </summary>
        private void NotifyPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        private string _firmware;
        private UpdateStage _stage;
        private ICommand _retry;
        private int _progress;
    }
}
