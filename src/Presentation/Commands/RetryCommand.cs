/*
 * Restarts the update from the error screen by resetting the stage to waiting and asking the
 * service to start again.
 */
using System;
using System.Windows.Input;
using Updater.Presentation.ViewModels;
using Updater.Services;

namespace Updater.Presentation.Commands
{
    internal class RetryCommand : ICommand
    {
        public RetryCommand(MainWindowViewModel model, UpdateService updateService)
        {
            _model = model;
            _updateService = updateService;
        }

        public event EventHandler CanExecuteChanged;

        public bool CanExecute(object parameter)
        {
            // Always executable, so CanExecuteChanged is never raised.
            return true;
        }

        public void Execute(object parameter)
        {
            // Resetting the stage first hides the error panel before the service begins reporting
            // new states.
            _model.Stage = UpdateStage.WaitForBlasterConnection;
            _updateService.StartUpdate();
        }

        private readonly MainWindowViewModel _model;
        private readonly UpdateService _updateService;
    }
}
