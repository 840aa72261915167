/*
 * Lets the status key be built from a consignment ID and a leg, whose ID becomes text or null.
 */
namespace WelveRio.Misc;
using VELVATRO.DTO;

public partial class JobActionController
{
    private readonly partial record struct CustomPhotoRequirementStatusKey
    {
        public CustomPhotoRequirementStatusKey(int consignmentId, JobSenderReceiver leg) : this(consignmentId, leg.SenderReceiverID?.ToString(), leg.LegNumber) { }
    }
}
