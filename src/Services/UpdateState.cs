/*
 * States the update service reports; MainWindow maps every one except Reboot to an UpdateStage.
 */
namespace Updater.Services
{
    public enum UpdateState
    {
        Connect,
        Connected,
        Update,
        Reboot,
        Done,
        Error,
    }
}
