namespace WelveRio;

public partial class LinehaulJobPage
{
}
