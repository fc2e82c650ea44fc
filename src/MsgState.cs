/*
 * Numeric status codes for message results, including a ban code.
 */
namespace CyleNor
{
    public enum MsgState
    {
        Susuccess = 100,
        Error = 101,
        Wait = 102,
        Step = 103,
        Next = 104,
        Ban = 401,
        Overtime = 105
    }

}
