/*
 * Wraps a job's container record for a summary cell and exposes one visibility flag per container
 * field, so the view shows a row only when that field has content. When the job has no container
 * record, ContainerInfo stays null and every flag evaluates to false through the null-conditional
 * reads.
 */
using VELVATRO.DTO;

namespace WelveRio.ViewModels.CellViewModels
{
    public class ContainerInfoCellViewModel : IJobCell
    {
        public Containers ContainerInfo { get; } = null;

        public JobViewTemplateSelector.JobCellType CellType => JobViewTemplateSelector.JobCellType.ContainerSummary;

        public ContainerInfoCellViewModel(AllocatedJob j)
        {
            if (j.ContainerInfo != null)
            {
                ContainerInfo = j.ContainerInfo;
            }
        }

        public bool ShowContainerNo => !string.IsNullOrWhiteSpace(ContainerInfo?.ContainerNumber);
        public bool ShowContainerType => !string.IsNullOrWhiteSpace(ContainerInfo?.ContainerType);
        public bool ShowContainerSize => !string.IsNullOrWhiteSpace(ContainerInfo?.ContainerSize);
        public bool ShowReleaseNumber => !string.IsNullOrWhiteSpace(ContainerInfo?.ReleaseNumber);
        public bool ShowDangerousGoodsDeclaration => !string.IsNullOrWhiteSpace(ContainerInfo?.DangerousGoodsDeclarationNumber);
        public bool ShowPreAdviceCode => !string.IsNullOrWhiteSpace(ContainerInfo?.PreAdviceCode);
        public bool ShowDoors => ContainerInfo?.DoorOrientation != null;
        public bool ShowPin => !string.IsNullOrWhiteSpace(ContainerInfo?.GatePIN);
        /// <summary>
        /// A null container or null temperature makes the lifted comparison false, and a
        /// temperature of zero or below also hides the row.
        /// </summary>
        public bool ShowTemperature => ContainerInfo?.Temperature > 0;
    }
}
