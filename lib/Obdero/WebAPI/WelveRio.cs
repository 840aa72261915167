namespace Obdero.WebAPI.DTO.WelveRio
{
	/// <summary>A file attached to a consignment (e.g. an uploaded custom photo).</summary>
	public class ConsignmentAttachment
	{
		public string Name { get; set; }
	}

	/// <summary>A job's custom photo setting: off, offered, or one set per item.</summary>
	public enum CustomPhotoRequirements
	{
		Off = 0,
		NotRequired = 1,
		AllRequired = 2
	}
}
