/*
 * GPS fixes and the geofences a branch downloads. BranchGeofences groups a branch's fences with a
 * LastUpdatedUTC stamp. Each Geofence describes either a circle, from CenterLat, CenterLong and
 * CheckRadius, or a polygon, from Points. IsCircle says which of those fields apply, and a fence
 * may name the depot it surrounds.
 */
namespace VELVATRO.DTO
{
	public class GpsPosition
	{
		public float Accuracy { get; set; }
		public DateTime DeviceLocalTime { get; set; }
		public bool Fixed { get; set; }
		public DateTime GpsTime { get; set; }
		public float Heading { get; set; }
		public double Latitude { get; set; }
		public double Longitude { get; set; }
		public string Provider { get; set; }
		public int SatellitesInView { get; set; }
		/// <summary>km/h.</summary>
		public double Speed { get; set; }
	}

	public class GeofencePoint
	{
		public double Lat { get; set; }
		public double Lng { get; set; }
	}

	/// <summary>A circle (centre and radius in metres) or a polygon (points) around a depot or site.</summary>
	public class Geofence : IDisposable
	{
		public double CenterLat { get; set; }
		public double CenterLong { get; set; }
		public double CheckRadius { get; set; }
		public GeofenceDepot Depot { get; set; }
		public int GeofenceID { get; set; }
		public bool IsCircle { get; set; }
		public string Name { get; set; }
		public List<GeofencePoint> Points { get; set; }

		// Holds no resources.
		public virtual void Dispose()
		{
		}
	}

	public class GeofenceDepot
	{
		public int DepotID { get; set; }
		public string Name { get; set; }
	}

	public class BranchGeofences
	{
		public int BranchID { get; set; }
		public List<Geofence> Geofences { get; set; }
		/// <summary>
		/// The version of this list; the login reply carries the matching GeofencesLastUpdatedUTC.
		/// </summary>
		public long LastUpdatedUTC { get; set; }
	}
}
