/*
 * Call directions, with Normal as the default value zero.
 */
namespace O365SyncService.Objects
{
    public enum CallType
    {
        Normal = 0,
        Inbound,
        Outbound,
        Internal
    }
}
