// Stand-in for the vendor's Trackerbird.Tracker library: the answer of its licence check.
namespace Trackerbird.Tracker
{
    public class TBLicenseInfo
    {
        public GenericReturn ReturnStatus
        {
            get; set;
        }
    }
}
