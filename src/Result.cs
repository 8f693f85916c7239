/*
 * Pass or fail outcome returned by the Device calls.
 */
namespace DorreTor
{
    public enum Result
    {
        DEVICE_SUCCESS,
        DEVICE_FAIL
    }
}
