/*
 * Screens of the update flow; IsBlasterConnected depends on this member order.
 */
namespace Updater.Presentation.ViewModels
{
    public enum UpdateStage
    {
        WaitForBlasterConnection,
        ConnectBlaster,
        SelectFirmware,
        FirmwareUpload,
        Done,
        Error,
    }
}
