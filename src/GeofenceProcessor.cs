/*
 * Turns one GPS fix into geofence entry and exit messages for the logged-in fleet and driver.
 * Process merges the database's current fences with those the device is recorded as inside, keeps
 * the fences whose shape holds the position, then runs the entry check before the exit check.
 * Entry records newly entered fences as inside and queues an entered message; exit removes fences
 * the position has left and queues an exited message. State is kept in the shared Database and
 * message queue instances.
 */
using System;
using System.Collections.Generic;

using System.Linq;

using VELVATRO.DTO;

using WelveRio.MessageQueue;

using Microsoft.AppCenter.Crashes;

namespace WelveRio
{
    /// <summary>
    /// Process geofences
    /// </summary>
    public class GeofenceProcessor : IDisposable
    {
        /// <summary>
        /// Geofence processor
        /// </summary>
        /// <param name="p"></param>
        /// <param name="loggedInFleetId"></param>
        /// <param name="loggedInDriverId"></param>
        public GeofenceProcessor(VELVATRO.DTO.GpsPosition p, int loggedInFleetId, int loggedInDriverId)
        {
            // The position is fixed for the object's life; every check and every queued message
            // uses this one fix.
            _position = p;
            _loggedInFleetId = loggedInFleetId;
            _loggedInDriverId = loggedInDriverId;
        }

        /// <summary>
        /// Dispose function to clean up memory
        /// </summary>
        public void Dispose()
        {
            // After Dispose both references are null, so a later Process call fails inside its try
            // block and is only reported to crash tracking.
            _position = null;
            _db = null;
        }

        /// <summary>
        /// Checks if the position is within a geofence. Adds messages or events if necessary
        /// </summary>
        public void Process()
        {
            try
            {
                // Worked example: current fences {1,2} and inside fences {2,3} merge by id into
                // {1,2,3}; a fence already inside stays checked even when it is no longer current,
                // so its exit can still be seen.
                var validGeofences = _db.CurrentGeofences();
                var dgfs = _db.InsideGeofences();
                foreach (var dgf in dgfs)
                    if (validGeofences.All(f => f.GeofenceID != dgf.GeofenceID))
                        validGeofences.Add(dgf);

                // With no fences at all, neither the entry nor the exit check runs.
                if (validGeofences.Count > 0)
                {
                    // ReSharper disable once UnusedVariable
                    string fences = string.Join(",", validGeofences.Select(f => f.Name));
                    var enclosingFences = EnclosingFences(validGeofences);
                    CheckGeofenceEvents(enclosingFences, dgfs);
                    validGeofences.Clear();
                    validGeofences = null;
                    enclosingFences.Clear();
                }
            }
            catch (Exception ex)
            {
                // Any failure is reported with a context label and swallowed, so a bad fence does
                // not stop position handling.
                Crashes.TrackError(ex,
                    HelperFunctions.CrashesExtra("GeofenceProcessor.Process"));
            }
        }

        /// <summary>
        /// Checks the list of geofences to find a positions spatial dimensions.
        /// </summary>
        /// <param name="validGeofences"></param>
        /// <returns></returns>
        private List<DeviceGeofence> EnclosingFences(List<DeviceGeofence> validGeofences)
        {
            var enclosingFences = new List<DeviceGeofence>();
            foreach (var fence in validGeofences)
                if (fence.PositionWithinFence(_position))
                    enclosingFences.Add(fence);
            return enclosingFences;
        }

        /// <summary>
        /// Checks geofence events
        /// </summary>
        /// <param name="enclosingFences"></param>
        /// <param name="insideFences"></param>
        /// <returns></returns>
        private bool CheckGeofenceEvents(List<DeviceGeofence> enclosingFences, List<DeviceGeofence> insideFences)
        {
            // Both checks run on every call; storing the results first keeps the || from skipping
            // the exit scan when an entry was created. Returns true when any message was queued.
            var created = CheckEnterEvents(enclosingFences, insideFences);
            var deleted = CheckExitEvents();
            return created || deleted;
        }

        /// <summary>
        /// Create enter events
        /// </summary>
        /// <param name="enclosingFences"></param>
        /// <param name="insideFences"></param>
        /// <returns></returns>
        private bool CheckEnterEvents(List<DeviceGeofence> enclosingFences, List<DeviceGeofence> insideFences)
        {
            var ret = false;
            foreach (var newFence in enclosingFences)
            {
                var inside = false;
                // Matching uses DeviceGeofence.Equals, which compares only the geofence id.
                // Continuing the example, with enclosing {1,2} and inside {2,3}, only fence 1 gets
                // an entry message.
                foreach (var oldFence in insideFences)
                    if (newFence.Equals(oldFence))
                    {
                        inside = true;
                        break;
                    }

                if (!inside)
                {
                    _db.AddInsideGeofence(newFence);
                    // FenceInUse marks the fence as entered in this pass; the exit scan skips
                    // flagged fences.
                    newFence.FenceInUse = true;
                    var pudMessageInfo = RestService.GeneratePUDMessageBody(_loggedInFleetId, _loggedInDriverId, -1);
                    pudMessageInfo.GpsPos = _position;
                    var messageItem = RestService.CreateEnteredGeofenceMessage(pudMessageInfo, newFence.GeofenceID);
                    RestMessageQueue.Instance.Enqueue(messageItem);

                    ret = true;
                }
            }

            return ret;
        }

        /// <summary>
        /// Create exit events
        /// </summary>
        /// <returns></returns>
        private bool CheckExitEvents()
        {
            var ret = false;
            // InsideGeofences() returns a copy, so a fence is taken out through RemoveInsideGeofence.
            foreach (var fence in _db.InsideGeofences())
            {
                // A fence is left only when it is not flagged and its shape no longer holds the
                // position; in the example, fence 3, outside the fix, is removed and reported.
                if (!fence.FenceInUse)
                    if (!fence.PositionWithinFence(_position))
                    {
                        _db.RemoveInsideGeofence(fence);
                        var pudMessageInfo = RestService.GeneratePUDMessageBody(_loggedInFleetId, _loggedInDriverId, -1);
                        pudMessageInfo.GpsPos = _position;
                        var messageItem =
                            RestService.CreateExitedGeofenceMessage(pudMessageInfo, fence.GeofenceID);
                        RestMessageQueue.Instance.Enqueue(messageItem);

                        ret = true;
                    }

                // The flag is cleared on every scanned fence, whether it was removed or not.
                fence.FenceInUse = false;
            }

            return ret;
        }

        private VELVATRO.DTO.GpsPosition _position;
        private readonly int _loggedInFleetId;
        private readonly int _loggedInDriverId;
        private Database _db = Database.Instance;
    }
}
