/*
 * Turns a job's detail lines into display rows for a freight summary cell, all built once in the
 * constructor. Each line yields a header from its quantity plus product group and product, falling
 * back to description and unit fields. Lines carrying a delivery code are coloured red and tagged
 * by return option. Once the receiver is completed, only lines with a set return option are
 * listed.
 */
using VELVATRO.DTO;

using WelveRio.Resources;

using Microsoft.Maui.Graphics;

namespace WelveRio.ViewModels.CellViewModels
{
    public class FreightSummaryCellModel : IJobCell
    {
        public List<UIDetailLineSummary> SummaryList { get; } = new List<UIDetailLineSummary>();
        public JobViewTemplateSelector.JobCellType CellType => JobViewTemplateSelector.JobCellType.FreightSummary;

        public FreightSummaryCellModel(AllocatedJob j)
        {
            GenerateItemDetails(j);
        }

        private void GenerateItemDetails(AllocatedJob job)
        {
            // When there are no detail lines, SummaryList stays empty.
            if (job.JobDetailLines == null) return;

            foreach (JobDetailLine dl in job.Receiver.IsCompleted ?
                job.JobDetailLines.Where(f => f.ReturnOption != FutileReason.ReturnOptions.Undefined).ToList() :
                job.JobDetailLines)
            {
                UIDetailLineSummary dls = new UIDetailLineSummary();
                // Qty 2 gives "2.00 x "; the header below repeats the quantity separately.
                dls.Quantity = $"{dl.Qty:F2}{" x "}";

                // Group "box" and product "tv" give " x BOX (TV)", while product alone gives "
                // (TV)", so the header becomes "2.00 (TV)" with no x.
                var summary = (string.IsNullOrWhiteSpace(dl.FreightProductGroup)
                            ? ""
                            : " x " + dl.FreightProductGroup.ToUpper())
                            + (string.IsNullOrWhiteSpace(dl.FreightProduct)
                            ? ""
                            : " (" + dl.FreightProduct.ToUpper() + ")");


                // The fallback order is unit and group, then unit, then group, then description,
                // else a fixed PALLET label; Qty 2, description Widget, unit Ctn and group Plt
                // give "2.00 x Widget [Ctn / Plt]".
                if (string.IsNullOrWhiteSpace(summary))
                {
                    var unit = dl.Unit;
                    var unitGroup = dl.UnitGroup;
                    var desc = !string.IsNullOrWhiteSpace(dl.Description);

                    if (!string.IsNullOrWhiteSpace(unit) && !string.IsNullOrWhiteSpace(unitGroup))
                    {
                        dls.SummaryHeader = $"{dl.Qty:F2} x {(desc ? dl.Description + " " : "")}[{unit} / {unitGroup}]";
                    }
                    else if (!string.IsNullOrWhiteSpace(unit))
                    {
                        dls.SummaryHeader = $"{dl.Qty:F2} x {(desc ? dl.Description + " " : "")}[{unit}]";
                    }
                    else if (!string.IsNullOrWhiteSpace(unitGroup))
                    {
                        dls.SummaryHeader = $"{dl.Qty:F2} x {(desc ? dl.Description + " " : "")}[{unitGroup}]";
                    }
                    else if (desc)
                    {
                        dls.SummaryHeader = $"{dl.Qty:F2} x {dl.Description}";
                    }
                    else
                    {
                        dls.SummaryHeader = $"{dl.Qty:F2} x PALLET";
                    }
                }
                else
                {
                    {
                        dls.SummaryHeader = $"{dl.Qty:F2}{summary}";

                        // The description moves to its own line only when a product group exists;
                        // otherwise the line stays empty.
                        dls.DescriptionLine = string.IsNullOrWhiteSpace(dl.FreightProductGroup) ? "" : !string.IsNullOrWhiteSpace(dl.Description) ? dl.Description : "";
                    }
                }

                // A delivery code alone turns the row red. Rejected and Damaged also append a tag
                // to Description, which starts null, so the result is just " (RTS)" or " (RTD)";
                // other options add nothing.
                if (dl.deliveryCodeId != null)
                {
                    dls.LineColour = Colors.Red;
                    if (dl.ReturnOption != FutileReason.ReturnOptions.Undefined)
                    {
                        switch (dl.ReturnOption)
                        {
                            case FutileReason.ReturnOptions.Rejected:
                                dls.Description += " (RTS)";
                                break;
                            case FutileReason.ReturnOptions.Damaged: dls.Description += " (RTD)";
                                break;
                        }
                    }
                }


                SummaryList.Add(dls);
            }
        }

        public class UIDetailLineSummary
        {
            public string SummaryHeader { get; set; }
            public string Quantity { get; set; }
            public string Description { get; set; }
            public string Reference { get; set; }
            public string DescriptionLine { get; set; } = string.Empty;
            /// <summary>
            /// Rows keep the app's default text colour unless a delivery code sets red.
            /// </summary>
            public Color LineColour { get; set; } = AppResources.DefaultTextColor;

        }
    }
}
