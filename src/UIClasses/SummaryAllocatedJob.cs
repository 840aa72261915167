/*
 * Flattens one AllocatedJob into the strings, flags and colours of a job summary row, all computed
 * once in the constructor. A failure anywhere in the constructor is logged, and the properties set
 * before it stay in place while the rest keep their defaults. Only XDockPUPLegIsNotCompleted goes
 * back to stored data, reloading the job from Database.Instance on every read.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using VELVATRO.DTO;
using WelveRio.Resources;
using Microsoft.AppCenter.Crashes;

namespace WelveRio.UIClasses
{
    public class SummaryAllocatedJob : BaseNotifyPropertyChanged
    {
        public int ConsignmentId { get; private set; }
        public int JobOrder { get; private set; } = 1;
        public SummaryAllocatedJob(AllocatedJob job)
        {
            // All steps share one try block, so an exception skips every later assignment. If it
            // happens before ConsignmentId is set, the log entry shows CID:[0].
            try
            {
                // RouteList jobs get the "R:" prefix; every other allocation type gets "D:".
                DeliveryDescription = job.AllocationType == AllocationType.RouteList ? "R:" : "D:";
                ConsignmentId = job.ConsignmentID;
                JobNo = job.JobNo;
                CloseTime = job.CloseTime.ToString("HH:mm");
                // The stored integer status is cast to UpdateStatusType; only ArrivedAtPickup,
                // PickedUpThisVehicle and ArrivedAtDelivery map to an icon, and any other status
                // gives an empty string.
                JobCompletionStatusIcon = GetJobStatusIconSource((UpdateStatusType)job.CompletionStatus);
                IconSource = HelperFunctions.GetIconSource(job);
                SenderReference = job.SenderRef;
                ReceiverReference = job.ReceiverRef;
                ServiceCode = $"({job.SvcCode})";

                // Compares calendar dates only, so a ready time of 23:59 today is not tomorrow,
                // while 00:01 tomorrow is.
                _isJobForTomorrow = job.ReadyAt.Date > DateTime.Now.Date;
                
                // if payment type is null, it means it is a non Scannable job (e.g. Manual POD job) and should not have cash
                if (job.PaymentType != null)
                {
                    // Only two combinations make a cash job: a Pickup with Collect, or a Delivery
                    // with PaymentOnDelivery; otherwise IsCashJob keeps its false default.
                    if (job.PickupOrDelivery == AllocationType.Pickup && job.PaymentType.Value == CNPaymentType.Collect)
                        IsCashJob = true;
                    else if (job.PickupOrDelivery == AllocationType.Delivery && job.PaymentType.Value == CNPaymentType.PaymentOnDelivery)
                        IsCashJob = true;
                }
                IsFood = job.Food;
                JobOrder = job.JobOrder;
                SenderName = job.Sender.Name;
                ReceiverName = job.Receiver.Name;
                HasDangerousGoods = !string.IsNullOrWhiteSpace(job.DG) || job.JobDetailLines.Count(f => !string.IsNullOrWhiteSpace(f.UnNo)) > 0;
                if (job.DeliveryReqTime != null)
                {
                    DeliveryRequiredTime = job.DeliveryReqTime.Value.ToString("ddd HH:mm");
                }
                if (job.RunsheetTime != null)
                {
                    RunsheetTime = job.RunsheetTime.Value.ToString();
                }
                // Kept nullable: null hides the commission and makes SubbieCommission an empty
                // string.
                _subbieCommission = job.SubbieCommission;
                HasInstructions = !string.IsNullOrWhiteSpace(HelperFunctions.InstructionsByAllocationType(job));
                // The main receiver is always the first leg, and any extra receiver legs are
                // appended after it in their given order.
                var leg = new ReceiverLeg
                {
                    ReceiverName = job.Receiver.Name,
                    IsCompleted = job.Receiver.IsCompleted,
                };

                _receiverlegs.Add(leg);
                string receiverSuburb = "";
                if (job.Receiver.Suburb != null)
                {
                    receiverSuburb = job.Receiver.Suburb.ToUpper();
                }
                // Extra legs extend both texts: receiver Ann in north plus legs Bob in east and Cy
                // in west gives Ann, Bob and Cy on separate lines, and NORTH, a comma, then EAST
                // and WEST on separate lines.
                if (job.ReceiverLegs != null && job.ReceiverLegs.Count > 0)
                {
                    ReceiverName = ReceiverName + Environment.NewLine + string.Join(Environment.NewLine, job.ReceiverLegs.Select(f => f.Name));
                    receiverSuburb = receiverSuburb + "," + string.Join(Environment.NewLine, job.ReceiverLegs.Select(f => f.Suburb.ToUpper()));
                    foreach (var item in job.ReceiverLegs)
                    {
                        var leg1 = new ReceiverLeg
                        {
                            ReceiverName = item.Name,
                            IsCompleted = item.IsCompleted,
                        };

                        _receiverlegs.Add(leg1);
                    }
                }

                // For a later ready date the weekday is shown, ReadyAt takes the tomorrow colour
                // and DefaultColour the disabled colour, and sender and receiver colours stay
                // default. Otherwise only HH:mm shows, and a completed sender, a completed
                // receiver or any RouteList receiver is greyed out.
                if (_isJobForTomorrow)
                {
                    ReadyAt = job.ReadyAt.ToString("ddd HH:mm");
                    ReadyAtColour = AppResources.TomorrowTextColor;
                    DefaultColour = AppResources.DisabledTextColor;
                }
                else
                {
                    ReadyAt = job.ReadyAt.ToString("HH:mm");
                    if (job.Sender.IsCompleted)
                    {
                        SenderTextColour = AppResources.DisabledTextColor;
                    }
                    if (job.Receiver.IsCompleted || job.AllocationType == AllocationType.RouteList)
                    {
                        ReceiverTextColour = AppResources.DisabledTextColor;
                    }
                }

                _allocationType = job.AllocationType;

                // IsDirect is checked first. DirectTransfer and XDockTransfer read sender suburb
                // to receiver suburb; Pickup, PickupDelivery, RouteList and XDockPickup read
                // sender suburb to DEPOT; any other type reads DEPOT to receiver suburb and
                // switches PickupDescription from "P:" to "S:".
                if (IsDirect(job))
                    Suburbs = $"{job.Sender.Suburb.ToUpper()} to {receiverSuburb}";
                else if (IsPickup(job))
                    Suburbs = $"{job.Sender.Suburb.ToUpper()} to {"DEPOT"}";
                else
                {
                    PickupDescription = "S:";
                    Suburbs = $"{"DEPOT"} to {receiverSuburb}";
                }

                // ContainerInfo is kept only when PreAdviceID is positive; otherwise it stays
                // null, so ShowContainerNo is false.
                if (HasContainers(job))
                    ContainerInfo = job.ContainerInfo;
            }
            catch (Exception ex)
            {
                // Logs the caller name and whatever ConsignmentId had been set; the object is
                // still created, only partly filled.
                RestService.LogError(ex, $"{HelperFunctions.GetCallerName()} CID:[{ConsignmentId}]");
            }
        }
        string GetJobStatusIconSource(UpdateStatusType completionstatus)
        {
            var sourceKey = string.Empty;

            switch (completionstatus)
            {
                case UpdateStatusType.ArrivedAtPickup:
                    sourceKey = "pickup_arrived.png";
                    break;
                case UpdateStatusType.PickedUpThisVehicle:
                    sourceKey = "pickup_delivered.png";
                    break;
                case UpdateStatusType.ArrivedAtDelivery:
                    sourceKey = "delivery_arrived.png";
                    break;
                default:
                    sourceKey = "";
                    break;
            }

            return sourceKey;
        }
        bool HasContainers(AllocatedJob j)
        {
            if (j.ContainerInfo == null)
                return false;
            else
                return j.ContainerInfo.PreAdviceID > 0;
        }
        public bool ShowContainerNo
        {
            get
            {
                if (ContainerInfo == null)
                    return false;
                else
                    return !string.IsNullOrWhiteSpace(ContainerInfo.ContainerNumber);
            }
        }
        static bool IsPickup(AllocatedJob j) =>
            j.AllocationType switch
            {
                AllocationType.Pickup or
                   AllocationType.PickupDelivery or
                   AllocationType.RouteList or
                   AllocationType.XDockPickup => true,
                _ => false
            };

        static bool IsDirect(AllocatedJob j) => j.AllocationType == AllocationType.DirectTransfer || j.AllocationType == AllocationType.XDockTransfer;

        public bool ShowSenderReference => !string.IsNullOrWhiteSpace(SenderReference);
        public bool ShowReceiverReference => !string.IsNullOrWhiteSpace(ReceiverReference);
        /// <summary>
        /// True only for a Delivery-side XDockDelivery job whose stored completion status is still
        /// below PickedUpThisVehicle; every other job gives false.
        /// </summary>
        public bool XDockPUPLegIsNotCompleted
        {
            get
            {
                try
                {
                    var job = Database.Instance.JobByConsignmentId(ConsignmentId);
                    return job.PickupOrDelivery == AllocationType.Delivery && job.AllocationType == AllocationType.XDockDelivery ?
                        job.CompletionStatus < (int)UpdateStatusType.PickedUpThisVehicle :
                        false;
                }
                catch (Exception e)
                {
                    // Any failure, including a null lookup result, is reported to crash tracking,
                    // and the property then answers true.
                    Crashes.TrackError(e, HelperFunctions.CrashesExtra("JobActionViewModel.ActionCommand"));
                    return true;
                }
            }
        }
        public bool ShowDeliveryReq => !string.IsNullOrWhiteSpace(DeliveryRequiredTime);
        public bool ShowSubbieCommission => _subbieCommission != null;
        readonly List<ReceiverLeg> _receiverlegs = new List<ReceiverLeg>();
        #region Properties
        private readonly bool _isJobForTomorrow;
        private readonly AllocationType _allocationType;
        public bool Selected { get; set; }
        public string JobNo { get; set; }
        public bool IsArrived { get; set; }
        public string IconSource { get; set; }
        public string ServiceCode { get; set; }
        public string ReadyAt { get; set; }
        public string CloseTime { get; set; }
        public string Suburbs { get; set; }
        public string SenderName { get; set; }
        public string SenderReference { get; set; }
        public string DeliveryDescription { get; set; }
        public string ReceiverName { get; set; }
        public string ReceiverReference { get; set; }
        public string DeliveryRequiredTime { get; set; }
        public string RunsheetTime { get; set; }
        public bool IsFood { get; set; }
        public bool HasDangerousGoods { get; set; }
        public bool IsCashJob { get; set; }
        public bool HasInstructions { get; set; }
        public string JobCompletionStatusIcon { get; set; }
        public Containers ContainerInfo { get; set; }
        private decimal? _subbieCommission { get; set; }
        /// <summary>
        /// Formats to two decimals, e.g. 12.5 becomes "$12.50"; null becomes an empty string.
        /// </summary>
        public string SubbieCommission => _subbieCommission == null ? "" : $"${_subbieCommission:F2}";


        public string PickupDescription { get; } = "P:";
        public Color ReadyAtColour { get; } = AppResources.DefaultTextColor;
        public Color DefaultColour { get; } = AppResources.DefaultTextColor;
        public Color SenderTextColour { get; } = AppResources.DefaultTextColor;
        public Color ReceiverTextColour { get; } = AppResources.DefaultTextColor;
        public class ReceiverLeg
        {
            public string ReceiverName { get; set; }
            public bool IsCompleted { get; set; }
        }
        #endregion
    }
}
