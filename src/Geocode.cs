/*
 * Plain classes shaped like a geocoding JSON response: a status string and a list of results, each
 * with address components, a formatted address, a place id, types and a geometry holding a point
 * location plus viewport and bounds boxes. Property names keep the lower-case, underscored JSON
 * keys, so a deserializer that matches by name fills them without attributes.
 */
using System;
using System.Collections.Generic;

namespace WelveRio
{
    public class GeocodeResponse
    {
        public List<Result> results { get; set; }
        public String status { get; set; }
    }

    public class Result
    {
        public List<AddressComponent> address_components { get; set; }
        public string formatted_address { get; set; }
        public Geometry geometry { get; set; }
        public string place_id { get; set; }
        public List<string> types { get; set; }
        public List<String> postcode_localities { get; set; }
    }

    public class AddressComponent
    {
        public string long_name { get; set; }
        public string short_name { get; set; }
        public List<string> types { get; set; }
    }

    public class Geometry
    {
        public Location location { get; set; }
        public string location_type { get; set; }
        public Viewport viewport { get; set; }
        public Bounds bounds { get; set; }
    }

    /// <summary>
    /// Viewport and Bounds have the same shape: two opposite corner locations.
    /// </summary>
    public class Viewport
    {
        public Location northeast { get; set; }
        public Location southwest { get; set; }
    }

    public class Location
    {
        public double lat { get; set; }
        public double lng { get; set; }
    }

    public class Bounds
    {
        public Location northeast { get; set; }
        public Location southwest { get; set; }
    }
}
