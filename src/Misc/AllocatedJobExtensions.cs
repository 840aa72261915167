/*
 * Merges a freshly received AllocatedJob into a stored one in place and reports whether anything
 * differed. CheckJobDataChanged copies each differing scalar field, then hands sender, receiver,
 * receiver legs, detail lines, linked LPNs and requested product readings to the static helpers.
 * The detail-line and leg helpers compare and update the job themselves. The LPN and
 * product-reading helpers only compare, leaving CheckJobDataChanged to replace the whole list.
 * Lists are matched by position when their counts agree and replaced wholesale when the counts
 * differ.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using VELVATRO.DTO;
using VELVATRO.DTO.WelveRio;

namespace WelveRio.Misc
{
    public static class AllocatedJobExtensions
    {
        public static bool CheckJobDataChanged(this AllocatedJob job, AllocatedJob change)
        {
            // job is mutated and change is only read; nested objects taken from change pass
            // through Copy or copy constructors before being stored.
            bool hasChanged = false;

            if (job.CustomerName != change.CustomerName)
            {
                job.CustomerName = change.CustomerName;
                hasChanged = true;
            }
            if (job.AllocationType != change.AllocationType)
            {
                job.AllocationType = change.AllocationType;
                hasChanged = true;
            }
            // The |= operator still evaluates the call when hasChanged is already true, which
            // matters because the call produces the merged leg assigned on the next line.
            hasChanged |= CheckSenderReceiverChanged(job.Sender, change.Sender, out var sender);
            job.Sender = sender;
            hasChanged |= CheckSenderReceiverChanged(job.Receiver, change.Receiver, out var receiver);
            job.Receiver = receiver;
            // Receiver legs are updated inside the helper itself, so only its result is folded in
            // here.
            hasChanged |= CheckReceiverLegsChanged(job, change.ReceiverLegs);
            if (job.ReadyAt != change.ReadyAt)
            {
                job.ReadyAt = change.ReadyAt;
                hasChanged = true;
            }
            if (job.CloseTime != change.CloseTime)
            {
                job.CloseTime = change.CloseTime;
                hasChanged = true;
            }
            if (job.SenderRef != change.SenderRef)
            {
                job.SenderRef = change.SenderRef;
                hasChanged = true;
            }
            if (job.ReceiverRef != change.ReceiverRef)
            {
                job.ReceiverRef = change.ReceiverRef;
                hasChanged = true;
            }
            if (job.GeneralInstructions != change.GeneralInstructions)
            {
                job.GeneralInstructions = change.GeneralInstructions;
                hasChanged = true;
            }
            if (job.PickupInstructions != change.PickupInstructions)
            {
                job.PickupInstructions = change.PickupInstructions;
                hasChanged = true;
            }
            if (job.DeliveryInstructions != change.DeliveryInstructions)
            {
                job.DeliveryInstructions = change.DeliveryInstructions;
                hasChanged = true;
            }
            if (job.SvcCode != change.SvcCode)
            {
                job.SvcCode = change.SvcCode;
                hasChanged = true;
            }
            // Null to value, value to null and two different values each take change's value; two
            // nulls or equal values leave the field untouched.
            if (job.DeliveryReqTime is null && change.DeliveryReqTime is not null)
            {
                job.DeliveryReqTime = change.DeliveryReqTime;
                hasChanged = true;
            }
            else if (job.DeliveryReqTime is not null && change.DeliveryReqTime is null)
            {
                job.DeliveryReqTime = null;
                hasChanged = true;
            }
            else if (job.DeliveryReqTime != change.DeliveryReqTime)
            {
                job.DeliveryReqTime = change.DeliveryReqTime;
                hasChanged = true;
            }
            if (job.RunsheetTime is null && change.RunsheetTime is not null)
            {
                job.RunsheetTime = change.RunsheetTime;
                hasChanged = true;
            }
            else if (job.RunsheetTime is not null && change.RunsheetTime is null)
            {
                job.RunsheetTime = null;
                hasChanged = true;
            }
            else if (job.RunsheetTime != change.RunsheetTime)
            {
                job.RunsheetTime = change.RunsheetTime;
                hasChanged = true;
            }
            if (job.CustomPhotoRequirementSetting != change.CustomPhotoRequirementSetting)
            {
                job.CustomPhotoRequirementSetting = change.CustomPhotoRequirementSetting;
                hasChanged = true;
            }
            if (job.Food != change.Food)
            {
                job.Food = change.Food;
                hasChanged = true;
            }
            if (job.SubbieCommission != change.SubbieCommission)
            {
                job.SubbieCommission = change.SubbieCommission;
                hasChanged = true;
            }
            if (job.PODImageCaptured != change.PODImageCaptured)
            {
                job.PODImageCaptured = change.PODImageCaptured;
                hasChanged = true;
            }
            // The helper has already merged the detail lines into job, so only the flag is set
            // here.
            if (CheckDetailLinesChanged(job, change.JobDetailLines))
            {
                hasChanged = true;
            }
            if (CheckLinkedLPNsChanged(job, change.LinkedLPNS))
            {
                // When change.LinkedLPNS is null, this sets job.LinkedLPNS to null, whereas detail
                // lines and receiver legs are cleared to an empty list instead.
                job.LinkedLPNS = change.LinkedLPNS?.Select(lpn => new DTConsignmentBarcodedPackages(lpn)).ToList();
                hasChanged = true;
            }
            if (CheckProductReadingsChanged(job, change.RequestedProductReadings))
            {
                // Uses the same replacement as for LPNs: each reading is rebuilt through the
                // RequestedProductReading constructor, or the list becomes null.
                job.RequestedProductReadings = change.RequestedProductReadings?.Select(pr => new RequestedProductReading(pr)).ToList();
                hasChanged = true;
            }

            return hasChanged;
        }

        static bool CheckDetailLinesChanged(AllocatedJob job, List<JobDetailLine> changedDetailLines)
        {
            if (job.JobDetailLines is null && changedDetailLines is null)
            {
                return false;
            }
            // A null stored list takes a copy of every incoming line, while a null incoming list
            // empties the stored list but leaves it non-null.
            if (job.JobDetailLines is null && changedDetailLines is not null)
            {
                job.JobDetailLines = changedDetailLines.Select(jdl => jdl.Copy()).ToList();
                return true;
            }
            if (job.JobDetailLines is not null && changedDetailLines is null)
            {
                job.JobDetailLines.Clear();
                return true;
            }
            // Differing counts replace the contents wholesale. For example, 3 stored lines against
            // 2 incoming leave just the 2 copies and return true. Equal counts fall through to a
            // comparison index by index.
            if (job.JobDetailLines.Count != changedDetailLines.Count())
            {
                job.JobDetailLines.Clear();
                job.JobDetailLines.AddRange(changedDetailLines.Select(jdl => jdl.Copy()));
                return true;
            }

            bool changed = false;
            for (int i = 0; i < job.JobDetailLines.Count; i++)
            {
                // Lines are paired by index, not by any key, and |= keeps every pair checked even
                // after one differs.
                changed |= job.JobDetailLines[i].CheckDetailLineChanged(changedDetailLines[i]);
            }

            return changed;
        }

        /// <summary>
        /// merged is the leg to keep: null when change is null, a copy of change when original is
        /// null, otherwise original with change merged into it.
        /// </summary>
        static bool CheckSenderReceiverChanged(JobSenderReceiver original, JobSenderReceiver change, out JobSenderReceiver merged)
        {
            merged = original;
            if (original is not null && change is null)
            {
                merged = null;
                return true;
            }
            if (original is null && change is not null)
            {
                merged = change.Copy();
                return true;
            }

            // When both are non-null, merged keeps the original reference, so the caller's
            // reassignment leaves the same object in place.
            return original.SenderReceiverDataChanged(change);
        }

        static bool CheckReceiverLegsChanged(AllocatedJob job, List<JobSenderReceiver> changeLegs)
        {
            if (job.ReceiverLegs is null && changeLegs is not null)
            {
                job.ReceiverLegs = new List<JobSenderReceiver>();
                foreach (var leg in changeLegs)
                {
                    job.ReceiverLegs.Add(leg.Copy());
                }
                return true;
            }
            if (job.ReceiverLegs is not null && changeLegs is null)
            {
                job.ReceiverLegs.Clear();
                return true;
            }
            // Differing counts rebuild the list from copies. For example, 2 stored legs against 3
            // incoming clear the list and add 3 copies.
            if (job.ReceiverLegs is not null && changeLegs is not null && job.ReceiverLegs.Count != changeLegs.Count)
            {
                job.ReceiverLegs.Clear();

                foreach (var leg in changeLegs)
                {
                    job.ReceiverLegs.Add(leg.Copy());
                }

                return true;
            }
            else if (job.ReceiverLegs is not null && changeLegs is not null)
            {
                bool changed = false;

                for (int i = 0; i < job.ReceiverLegs.Count; i++)
                {
                    // Equal counts pair legs by index, and the merged result is written back, so a
                    // leg that is null in changeLegs becomes null in the stored list.
                    changed |= CheckSenderReceiverChanged(job.ReceiverLegs[i], changeLegs[i], out var leg);
                    job.ReceiverLegs[i] = leg;
                }

                return changed;
            }

            // Only reached when both lists are null.
            return false;
        }

        static bool CheckLinkedLPNsChanged(AllocatedJob job, IList<DTConsignmentBarcodedPackages> changedLPNs)
        {
            if (job.LinkedLPNS is null && changedLPNs is null)
            {
                return false;
            }
            // Any null mismatch or count difference counts as a change without the entries being
            // inspected.
            if (job.LinkedLPNS is null && changedLPNs is not null ||
                job.LinkedLPNS is not null && changedLPNs is null ||
                job.LinkedLPNS.Count != changedLPNs.Count)
            {
                return true;
            }

            // Entries are looked up by BarcodedPackageID when they have one and otherwise by
            // Barcode ignoring case, so list order does not matter. IDs and barcodes in the stored
            // list must each be unique, because ToDictionary throws on a duplicate key.
            var originalLPNsWithID = job.LinkedLPNS.Where(lpn => lpn.BarcodedPackageID.HasValue).ToDictionary(lpn => lpn.BarcodedPackageID.Value, lpn => lpn);
            var originalLPNsWithBarcode = job.LinkedLPNS.Where(lpn => !lpn.BarcodedPackageID.HasValue).ToDictionary(lpn => lpn.Barcode, lpn => lpn, StringComparer.InvariantCultureIgnoreCase);
            bool hasChanged = false;

            foreach (var lpn in changedLPNs)
            {
                if (lpn.BarcodedPackageID.HasValue)
                {
                    if (!originalLPNsWithID.ContainsKey(lpn.BarcodedPackageID.Value))
                    {
                        hasChanged = true;
                        break;
                    }
                }
                else if (!originalLPNsWithBarcode.ContainsKey(lpn.Barcode))
                {
                    hasChanged = true;
                    break;
                }

                // An entry with an ID never falls back to a barcode lookup, even if its barcode
                // matches a stored entry without an ID.
                var originalLPN = lpn.BarcodedPackageID.HasValue ? originalLPNsWithID[lpn.BarcodedPackageID.Value] : originalLPNsWithBarcode[lpn.Barcode];

                // Pallet numbers compare ignoring case: stored "p1" against incoming "P1", with
                // the other fields equal, is not a change. The loop stops at the first difference,
                // since only the flag is needed.
                if (originalLPN.ConsignmentDetailID != lpn.ConsignmentDetailID ||
                    !originalLPN.PalletNumber.Equals(lpn.PalletNumber, StringComparison.OrdinalIgnoreCase) ||
                    originalLPN.HasBeenScannedOnPickup != lpn.HasBeenScannedOnPickup ||
                    originalLPN.HasBeenScannedOnDelivery != lpn.HasBeenScannedOnDelivery)
                {
                    hasChanged = true;
                    break;
                }
            }

            return hasChanged;
        }

        static bool CheckProductReadingsChanged(AllocatedJob job, IList<RequestedProductReading> changedProductReadings)
        {
            if (job.RequestedProductReadings is null && changedProductReadings is null)
            {
                return false;
            }
            if (job.RequestedProductReadings is null && changedProductReadings is not null ||
                job.RequestedProductReadings is not null && changedProductReadings is null ||
                job.RequestedProductReadingsCount != changedProductReadings.Count)
            {
                return true;
            }

            // Readings are matched by ProductReadingId regardless of position, and a duplicate
            // stored id makes ToDictionary throw.
            var originalProductReadings = job.RequestedProductReadings.ToDictionary(pr => pr.ProductReadingId, pr => pr);
            bool hasChanged = false;
            foreach (var pr in changedProductReadings)
            {
                if (!originalProductReadings.ContainsKey(pr.ProductReadingId))
                {
                    hasChanged = true;
                    break;
                }

                var originalPR = originalProductReadings[pr.ProductReadingId];
                // Code, Description and Barcode compare ignoring case, while Value and SecondValue
                // must match exactly; the first mismatch ends the loop.
                if (originalPR.Value != pr.Value ||
                    !originalPR.Code.Equals(pr.Code, StringComparison.OrdinalIgnoreCase) ||
                    !originalPR.Description.Equals(pr.Description, StringComparison.OrdinalIgnoreCase) ||
                    originalPR.SecondValue != pr.SecondValue ||
                    !originalPR.Barcode.Equals(pr.Barcode, StringComparison.OrdinalIgnoreCase))
                {
                    hasChanged = true;
                    break;
                }
            }

            return hasChanged;
        }
    }
}
