/*
 * Data shapes for reporting a vehicle issue. An asset carries its sections, and each section
 * carries its subsections. A reported issue points back into that tree by asset, section and
 * subsection ids. Both the issue and an issue image carry a Guid.
 */
namespace VELVATRO.DTO
{
	/// <summary>An asset (vehicle) and the sections an issue can be reported against.</summary>
	public class DTOAssetSections : IDisposable
	{
		public int AssetId { get; set; }
		public int AssetRecordTypeId { get; set; }
		public string Code { get; set; }
		public string ErrMsg { get; set; }
		public string Rego { get; set; }
		/// <summary>
		/// Nothing initialises this list, so a new instance has null sections until they are set.
		/// </summary>
		public List<DTOSection> sections { get; set; }

		// Holds no resources.
		public void Dispose()
		{
		}
	}

	public class DTOSection : IDisposable
	{
		public int Id { get; set; }
		public string Name { get; set; }
		public List<DTOSubSection> subsections { get; set; }

		// Holds no resources.
		public void Dispose()
		{
		}
	}

	public class DTOSubSection
	{
		public string Code { get; set; }
		public int Id { get; set; }
	}

	public class DTOReportIssue
	{
		public int AssetId { get; set; }
		public int AssetRecordTypeId { get; set; }
		public int SectionId { get; set; }
		public int SubsectionId { get; set; }
		public bool Critical { get; set; }
		public bool IsDefect { get; set; }
		public bool Low { get; set; }
		public bool Medium { get; set; }
		public string DefectNumber { get; set; }
		public string Description { get; set; }
		public Guid Guid { get; set; }
		public PUDMessageInfo PudMsg { get; set; }
	}

	public class DTOIssueImage
	{
		public string EncodedImage { get; set; }
		public string Name { get; set; }
		public int EntityId { get; set; }
		public Guid Guid { get; set; }
	}
}
