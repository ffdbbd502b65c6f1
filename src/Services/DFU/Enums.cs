/*
 * Direction and management-group codes with the explicit numeric values shown.
 */
namespace Updater.Services.DFU
{
    public enum Direction
    {
        Read = 0,
        Write = 2,
    };

    public enum ManagementGroup
    {
        Default = 0,
        Image = 1,
    }
}
