/*
 * Names five server states; Stopped is listed first, so it is the enum's default, zero.
 */
namespace TorleNix
{
    internal enum ServerState
    {
        Stopped,
        Starting,
        Running,
        Stopping,
        Error
    }
}
