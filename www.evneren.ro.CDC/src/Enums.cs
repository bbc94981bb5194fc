/*
 * Codes for change operations and for a server's CDC support status.
 */
namespace www.evneren.ro.CDC
{
    public enum Operation
    {
        Delete = 1,
        Insert = 2,
        ModifiedValue = 3,
        Update = 4,
    }
    public enum eServerCDC
    {
        OK = 0,
        WrongVersion = 1,
        Express = 2,
        AgentNotRunning = 3
    }
}
