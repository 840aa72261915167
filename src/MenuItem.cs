namespace WelveRio;

/// <summary>
/// The side menu entries; the title shown is the name split at each capital (ToDisplayString).
/// </summary>
public enum MenuItem
{
	MyPUD,
	MyLinehaul,
	LocalArrived,
	LoadRunsheet,
	ConnoteSearch,
	Messages,
	Break,
	ReportIssue,
	ArrivedAtDepot,
	Location,
	Logout,
	About
}
