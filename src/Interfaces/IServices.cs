namespace WelveRio.Interfaces;

/// <summary>
/// Platform services: location permissions and the GPS updater service.
/// </summary>
public interface IServices
{
    Task<HelperFunctions.CheckPermissionsStatusResult> RequestLocationPermissionsAsync();
    void StartGpsUpdater();
    void StopGpsUpdater();
}
