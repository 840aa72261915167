using System;
using System.Collections.Generic;
using System.Linq;
using VELVATRO.DTO;

namespace WelveRio.UIClasses
{
    /// <summary>
    /// Row on the Grouped tab: the jobs sharing one sender (pickups) or current receiver
    /// (deliveries), whose name is the group key. Leg, suburb and icon come from the first job;
    /// the flags are set if any job in the group has them.
    /// </summary>
    public class SummaryGroupedJob
    {
        public SummaryGroupedJob(IGrouping<string, AllocatedJob> group)
        {
            SenderReceiverName = group.Key;
            ConsignmentIds = group.Select(j => j.ConsignmentID).ToList();
            try
            {
                var first = group.First();
                IconSource = HelperFunctions.GetIconSource(first);
                HelperFunctions.CurrentLegAndType(first, out JobSenderReceiver currentLeg, out LegType legType);
                PickupOrDelivery = UIMultiSelectJob.LegDescriptionFor(legType);
                Suburb = currentLeg?.Suburb?.ToUpper();

                IsCashJob = group.Any(UIMultiSelectJob.IsCash);
                IsFood = group.Any(j => j.Food);
                HasDangerousGoods = group.Any(UIMultiSelectJob.HasDG);
                IsAgentHeld = group.Any(j => j.AgentHeldToDepot);
            }
            catch (Exception ex)
            {
                RestService.LogError(ex, $"{HelperFunctions.GetCallerName()} Group:[{group.Key}]");
            }
        }

        public List<int> ConsignmentIds { get; }
        public string IconSource { get; }
        public string Suburb { get; }
        public string PickupOrDelivery { get; }
        public string SenderReceiverName { get; }
        public bool IsCashJob { get; }
        public bool IsFood { get; }
        public bool HasDangerousGoods { get; }
        public bool IsAgentHeld { get; }
    }
}
