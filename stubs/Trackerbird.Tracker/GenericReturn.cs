// Stand-in for the vendor's Trackerbird.Tracker library: the results its calls give back.
namespace Trackerbird.Tracker
{
    /// <summary>
    /// TB_SUCCESS, or why the stand-in refused a call.
    /// </summary>
    public enum GenericReturn
    {
        TB_SUCCESS,
        TB_INVALID_ARGUMENT,
        TB_NO_CONFIG,
        TB_NOT_STARTED,
        TB_KEY_REFUSED
    };
}
