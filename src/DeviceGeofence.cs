using System;
using System.Collections.Generic;
using System.Linq;

using VELVATRO.DTO;

using Newtonsoft.Json;

namespace WelveRio
{
    /// <summary>
    /// Stores a geofence held on the device
    /// </summary>
    public class DeviceGeofence : Geofence
    {
        /// <summary>
        /// Neither the cloning constructor nor Copy sets this list, so a clone always starts with
        /// an empty list.
        /// </summary>
        public List<int> AllocatedJobIds = new List<int>();

        /// <summary>
        /// Used only by Copy, which fills every field itself.
        /// </summary>
        private DeviceGeofence() { }

        /// <summary>
        /// Constructor used to ensure a proper clone, if a field is added to the DTO.
        /// The constructor parameter is not expected to be null
        /// </summary>
        /// <param name="g">Base geofence to clone</param>
        public DeviceGeofence(Geofence g)
        {
            this.GeofenceID = g.GeofenceID;
            this.Name = g.Name;
            this.CenterLat = g.CenterLat;
            this.CenterLong = g.CenterLong;
            this.CheckRadius = g.CheckRadius;
            this.IsCircle = g.IsCircle;
            // Points is always a new list here. Circle fences keep it empty, and polygon fences
            // need g.Points to be non-null.
            Points = new List<VELVATRO.DTO.GeofencePoint>();
            if (!IsCircle)
                foreach (var geofencePoint in g.Points)
                    Points.Add(new VELVATRO.DTO.GeofencePoint()
                    {
                        Lat = geofencePoint.Lat,
                        Lng = geofencePoint.Lng
                    });

            // Depot stays null when the source has none, so IsDepotFence remains false.
            if (g.Depot != null)
            {
                this.Depot = new GeofenceDepot();
                this.Depot.Name = g.Depot.Name;
                this.Depot.DepotID = g.Depot.DepotID;
            }
        }

        /// <summary>
        /// Indicates if there are requirements for this geofence to run
        /// </summary>
        public bool FenceInUse { get; set; }
        public string SenderReceiverName { get; set; }

        /// <summary>
        /// Stores a sender or receiver. This would be any job address
        /// </summary>
        /// <param name="sr"></param>
        public void AddSenderReceiver(JobSenderReceiver sr)
        {
            SenderReceiverName = sr.Name;
        }

        /// <summary>
        /// indicates if this is a sender/receiver geofence. As opposed to a depot.
        /// </summary>
        public bool IsSenderReceiverFence
        {
            get
            {
                // The test is on the name alone, so a fence can count as both a sender/receiver
                // fence and a depot fence.
                return !String.IsNullOrEmpty(this.SenderReceiverName);
            }
        }

        /// <summary>
        /// indicates a depot geofence
        /// </summary>
        public bool IsDepotFence => this.Depot != null;

        /// <summary>
        /// Determines if the position is within the fence. Can be circular or polygon.
        /// </summary>
        /// <param name="position"></param>
        /// <returns></returns>
        public bool PositionWithinFence(VELVATRO.DTO.GpsPosition position)
        {
            var ret = false;
            if (IsCircle)
            {
                if (PositionWithinCircleFence(position.Latitude, position.Longitude))
                    ret = true;
            }
            else
            {
                if (PositionWithinPolygonFence(position.Latitude, position.Longitude))
                    ret = true;
            }

            return ret;
        }
        
        /// <summary>
        /// Polygon function to test a point
        /// </summary>
        /// <param name="testLat"></param>
        /// <param name="testLong"></param>
        /// <returns></returns>
        public bool PositionWithinPolygonFence(double testLat, double testLong)
        {
            int i;
            int j = 0;
            bool oddNodes = false;
            // Count the Points
            int vertices = Points.Count; 

            // polyX holds latitudes and polyY longitudes. Because x is the test longitude and y
            // the test latitude, every comparison below pairs latitude with latitude and longitude
            // with longitude.
            decimal[] polyXStart = new decimal[vertices];
            decimal[] polyYStart = new decimal[vertices];
            try
            {
                foreach (var gp in Points)
                {
                    polyYStart[j] = (decimal)gp.Lng;
                    polyXStart[j] = (decimal)gp.Lat;
                    j++;
                }
                // j starts at the last vertex, so the first edge tested closes the ring from the
                // last point back to the first. With no points the loop never runs and the result
                // is false.
                j = vertices - 1;
                decimal x = (decimal)testLong;
                decimal y = (decimal)testLat;
                for (i = 0; i <= vertices - 1; i++)
                {
                    // The edge must straddle the test latitude. The half-open test (< on one end,
                    // >= on the other) counts a vertex lying exactly on that latitude once. It
                    // also keeps the divisor below from being zero.
                    if (polyXStart[i] < y && polyXStart[j] >= y || polyXStart[j] < y && polyXStart[i] >= y)
                    {
                        // Edges lying wholly east of the point cannot be crossed by a ray cast
                        // west, so they are skipped.
                        if (polyYStart[i] <= x || polyYStart[j] <= x)
                        {
                            // This is the longitude where the edge meets the test latitude. For an
                            // edge from (0,0) to (10,10) and a test latitude of 5, the crossing is
                            // at longitude 5, and a test longitude of 6 counts it.
                            if (polyYStart[i] + (y - polyXStart[i]) / (polyXStart[j] - polyXStart[i]) * (polyYStart[j] - polyYStart[i]) < x)
                            {
                                // An odd number of crossings means the point is inside.
                                oddNodes = !oddNodes;
                            }
                        }
                    }
                    j = i;
                }
            }
            catch (NullReferenceException ex)
            {
                var message = (Points == null)
                    ? "Points collection is Nothing"
                    : $"has {Points.Count} points";

                Microsoft.AppCenter.Crashes.Crashes.TrackError(ex,
                    HelperFunctions.CrashesExtra(
                        $"Description: Name:'{Name}' {message}" +
                        " | DeviceGeofence.PositionWithinPolygonFence")
                    );

                // If the test fails, the position is treated as outside the fence.
                oddNodes = false;
            }

            return oddNodes;
        }

        /// <summary>
        /// Circular function to test a point
        /// </summary>
        /// <param name="lat2"></param>
        /// <param name="long2"></param>
        /// <returns></returns>
        public bool PositionWithinCircleFence(double lat2, double long2)
        {
            // CheckRadius is compared in metres because HaversineDistance returns metres. A point
            // exactly on the radius counts as inside.
            return (HaversineDistance(CenterLat, CenterLong, lat2, long2) <= CheckRadius);
        }

        /// <summary>
        /// The radius is in kilometres, and HaversineDistance multiplies by 1000 to give metres.
        /// </summary>
        private static double _radius = 6371; // Radius of the earth in km

        /// <summary>
        /// This is the magic function for determining if a lat long is within 
        /// the vicinity of a circular fence
        /// </summary>
        /// <param name="lat1"></param>
        /// <param name="long1"></param>
        /// <param name="lat2"></param>
        /// <param name="long2"></param>
        /// <returns></returns>
        public static double HaversineDistance(double lat1, double long1, double lat2, double long2)
        {
            double dlong = ToRadians(long2 - long1);
            double dlat = ToRadians(lat2 - lat1);
            // This is the haversine term, which lies between 0 and 1 for real coordinates.
            double haversine = (
                (Math.Sin(dlat / 2) * Math.Sin(dlat / 2)) +
                (Math.Cos(ToRadians(lat1)) * Math.Cos(ToRadians(lat2)) * (Math.Sin(dlong / 2) * Math.Sin(dlong / 2))
            ));
            // The central angle times the radius, times 1000, gives metres. One degree of latitude
            // along a meridian gives about 111,195 m.
            return (2 * Math.Atan2(Math.Sqrt(haversine), Math.Sqrt(1 - haversine))) * _radius * 1000;
        }

        private static double ToRadians(double x)
        {
            // Converts degrees to radians: 180 becomes π.
            return (x * Math.PI) / 180;
        }

        /// <summary>
        /// Equality uses GeofenceID only, so fences with different shapes but the same ID compare
        /// equal.
        /// </summary>
        public override bool Equals(object obj)
        {
            // compare on the id only
            return obj is DeviceGeofence value && GeofenceID == value.GeofenceID;
        }

        public override int GetHashCode()
        {
            return GeofenceID.GetHashCode();
        }

        /// <summary>
        /// Clone the contents of this geofence
        /// </summary>
        /// <returns></returns>
        public DeviceGeofence Copy()
        {
            var copy = new DeviceGeofence()
            {
                GeofenceID = GeofenceID,
                Name = Name,
                CenterLat = CenterLat,
                CenterLong = CenterLong,
                CheckRadius = CheckRadius,
                IsCircle = IsCircle
            };

            // Points and Depot are rebuilt rather than shared, so edits to the copy leave this
            // fence unchanged. Select needs Points to be non-null.
            copy.Points = Points.Select(p => new VELVATRO.DTO.GeofencePoint() {Lat = p.Lat, Lng = p.Lng}).ToList();
            copy.Depot = Depot == null ? null : new GeofenceDepot() {DepotID = Depot.DepotID, Name = Depot.Name};

            return copy;
        }
    }
}
