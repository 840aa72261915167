namespace VELVATRO.DTO.PushPayload
{
	/// <summary>A push message's MsgType; names are the server's strings.</summary>
	public enum PushMessageType
	{
		Unknown = 0,
		DriverHeartbeat,
		AddAllocation,
		DeleteAllocation,
		DisableAllocation,
		AddDespatch,
		UpdateAllocationData,
		ShowTomorrowsJobs,
		DriverLogoff,
		RunsheetOrdering,
		LocalTypeChange,
		DeltaAllocationData
	}
}
