/*
 * Eight named states, from Wait and Running through Successful, Fail, Compose and TransCode.
 */
namespace RenmeNo.Helpers
{
    public enum Status
    {
        Wait,
        Stop,
        Running,
        Pause,
        Successful,
        Fail,
        Compose,
        TransCode
    }
}
