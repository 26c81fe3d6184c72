/*
 * Continue is zero; the other values are distinct powers of two.
 */
namespace OutlookAgentLib
{
    public enum ButtonStates
    {
        Continue = 0,
        Cancel = 1,
        Complete = 2,
        Close = 4,
        Finish = 8,
        Skip = 16
    }
}
