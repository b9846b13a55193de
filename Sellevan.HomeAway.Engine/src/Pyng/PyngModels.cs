using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Sellevan.HomeAway.Engine.Pyng
{
    /// <summary>A room from <c>cws/api/rooms</c>.</summary>
    public sealed class PyngRoom
    {
        /// <summary>
        /// Matched against PyngScene.RoomId when scenes are filtered by room.
        /// </summary>
        public int Id { get; set; }
        public string Name { get; set; }

        /// <summary>
        /// The processor's synthetic "whole house" room, which is never an
        /// operator-recordable scheduling room.
        /// </summary>
        public bool IsWholeHouse =>
            string.Equals(Name, PyngRooms.WholeHouseName, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>A scene from <c>cws/api/scenes</c>.</summary>
    /// <remarks>
    /// Deliberately carries no per-scene ON/OFF direction: recalling a captured
    /// scene id restores the lighting state that scene recalls.
    /// </remarks>
    public sealed class PyngScene
    {
        /// <summary>
        /// The type that marks a lighting scene. Lighting scenes often carry no
        /// type at all, so an ABSENT type also means lighting.
        /// </summary>
        public const string LightingType = "Lighting";

        public int Id { get; set; }
        public int RoomId { get; set; }

        /// <summary>
        /// A room's inactive scenes must NEVER be recorded or recalled.
        /// </summary>
        public bool IsActive { get; set; }

        public string Name { get; set; }
        public string Type { get; set; }

        /// <summary>
        /// A null or empty Type counts as lighting. The comparison ignores case, so "lighting" also
        /// matches.
        /// </summary>
        public bool IsLighting =>
            string.IsNullOrEmpty(Type) || Type.Equals(LightingType, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Policy over the captured room catalogue.</summary>
    public static class PyngRooms
    {
        public const string WholeHouseName = "Whole House";

        /// <summary>
        /// The rooms a schedule may record and Vacation Mode may recall: every
        /// room except the synthetic whole-house room, whose broadcast scene the
        /// driver would miscount as a genuine room's lighting.
        /// </summary>
        public static IList<PyngRoom> Recordable(IEnumerable<PyngRoom> rooms)
        {
            // A null catalogue gives an empty list. Null entries are dropped instead of throwing.
            if (rooms == null) return new List<PyngRoom>();
            // The whole-house room is found by name, ignoring case, so a room renamed away from
            // "Whole House" is kept.
            return rooms.Where(r => r != null && !r.IsWholeHouse).ToList();
        }
    }

    /// <summary>Policy over a catalogue of <see cref="PyngScene"/>.</summary>
    public static class PyngScenes
    {
        /// <summary>
        /// The first active scene of each room, in room order. Inactive scenes and
        /// (once <paramref name="recordableRoomIds"/> is supplied) scenes of rooms
        /// outside it are never candidates and must never be recorded or recalled.
        /// </summary>
        public static IList<PyngScene> ActivePerRoom(
            IEnumerable<PyngScene> scenes,
            IEnumerable<int> recordableRoomIds)
        {
            // A null catalogue gives an empty list. An empty filter set, unlike a null one,
            // excludes every scene.
            if (scenes == null) return new List<PyngScene>();
            // A null filter means the caller has not resolved which rooms may be
            // recorded, so no room is excluded here; the driver always supplies it.
            var allowed = recordableRoomIds == null ? null : new HashSet<int>(recordableRoomIds);
            // The first scene of each room is taken in input order before sorting, so which scene
            // is chosen depends on the order the caller passes them in.
            return scenes
                .Where(s => s != null && s.IsActive)
                .Where(s => allowed == null || allowed.Contains(s.RoomId))
                .GroupBy(s => s.RoomId)
                .Select(g => g.First())
                .OrderBy(s => s.RoomId)
                .ToList();
        }
    }

    /// <summary>
    /// The processor's web API routes.
    ///
    /// The token authenticates the endpoint, not the caller, so nothing on these
    /// routes may rely on who asked.
    /// </summary>
    public static class PyngRoutes
    {
        /// <summary>
        /// Url joins it with single slashes, so it carries no leading or trailing slash.
        /// </summary>
        public const string BasePath = "cws/api";

        public const string Login = "login";
        public const string Logout = "logout";
        public const string Rooms = "rooms";
        public const string Scenes = "scenes";

        private const string RecallSceneFormat = "scenes/recall/{0}";

        /// <summary>
        /// The invariant culture keeps the id free of culture-specific formatting, so scene 1234
        /// always gives "scenes/recall/1234".
        /// </summary>
        public static string RecallScene(int sceneId) =>
            string.Format(CultureInfo.InvariantCulture, RecallSceneFormat, sceneId);

        /// <summary>
        /// <paramref name="host"/> is a parameter because the captured module reads
        /// it from CIPInterface.Host (PyngPilot's base URL is
        /// <c>https://{Host}/cws/api/</c>) while the 2016 driver hard-codes
        /// <c>localhost</c>.
        /// </summary>
        public static string Url(string route, string host = "localhost", bool secure = true)
        {
            if (string.IsNullOrEmpty(route)) throw new ArgumentNullException(nameof(route));
            if (string.IsNullOrEmpty(host)) throw new ArgumentNullException(nameof(host));
            return (secure ? "https://" : "http://") + host.TrimEnd('/') + "/" + BasePath + "/" +
                   route.TrimStart('/');
        }
    }
}
