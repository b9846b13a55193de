/*
 * Keeps the driver's saved settings in one indented JSON file. Load returns defaults when the file
 * is absent, yields null or cannot be read, and it replaces null lists so callers never see them.
 * Save creates the folder chain, writes to a temporary file and then swaps it in. Errors from
 * either method are printed to the console, not thrown. A shared lock stops a load within the
 * process from running while a save is mid-swap.
 */
using System;
using Crestron.SimplSharp;
using Crestron.SimplSharp.CrestronIO;
using System.Text;
using System.Linq;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Sellevan.HomeAway.Engine.Playback;
using Sellevan.HomeAway.Engine.Week;

namespace Sellevan.Selvilin.HomeAway
{
    public class KnownRoom
    {
        public int Id { get; set; }
        public string Name { get; set; }
    }

    /// <summary>
    /// Last saved GUI configuration.
    /// </summary>
    public class HomeAwaySettings
    {
        public bool AwayModeActive { get; set; } = false;
        public DateTime? AwayModeSince { get; set; } = null;

        /// <summary>
        /// StringEnumConverter stores the enum by name rather than number, so the file stays
        /// readable and does not depend on the numeric values.
        /// </summary>
        [JsonConverter(typeof(StringEnumConverter))]
        public PlaybackMode Mode { get; set; }
        [JsonConverter(typeof(StringEnumConverter))]
        public PlaybackMode ResolvedMode { get; set; }
        public DateTime? AwayUntil { get; set; } = null;
        public bool JitterEnabled { get; set; }

        /// <summary>
        /// Rooms the user wants EXCLUDED from playback (opt-out – the default, so a room
        /// discovered later on a fresh install isn't silently swallowed). Persisted as an
        /// exclusion list rather than an inclusion list for exactly that reason.
        /// </summary>
        public List<int> ExcludedRoomIds { get; set; } = new List<int>();
        public List<KnownRoom> KnownRooms { get; set; } = new List<KnownRoom>();

        public double Latitude { get; set; } = 51.5074;
        public double Longitude { get; set; } = -0.1278;

        public bool ShowOnHomePage { get; set; } = true;
        public bool ShowOnRoomPage { get; set; } = true;

        public RoomInclusionSet ToInclusion()
        {
            return new RoomInclusionSet(ExcludedRoomIds);
        }

        /// <summary>
        /// A null list means nothing is excluded. For example, with ExcludedRoomIds = [3],
        /// IsIncluded(3) is false and IsIncluded(4) is true.
        /// </summary>
        public bool IsIncluded(int roomId)
        {
            return ExcludedRoomIds == null || !ExcludedRoomIds.Contains(roomId);
        }

        public void SetIncluded(int roomId, bool included)
        {
            if (ExcludedRoomIds == null) ExcludedRoomIds = new List<int>();
            // RemoveAll drops every copy of the id, including duplicates from a hand-edited file.
            // The Contains check on exclusion keeps the list free of repeats.
            if (included) ExcludedRoomIds.RemoveAll(id => id == roomId);
            else if (!ExcludedRoomIds.Contains(roomId)) ExcludedRoomIds.Add(roomId);
        }
    }

    /// <summary>
    /// Single-file JSON persistence for <see cref="HomeAwaySettings"/>.
    /// </summary>
    public static class HomeAwaySettingsStore
    {
        private const string DataPath = "/user/Data/ThirdParty/SELLEVAN/CHHOMEAWAY";
        private const string SettingsPath = DataPath + "/settings.json";

        /// <summary>
        /// Load and Save both lock on Gate, so the file is never read between the delete and the
        /// move.
        /// </summary>
        private static readonly object Gate = new object();

        public static HomeAwaySettings Load()
        {
            lock (Gate)
            {
                try
                {
                    if (!File.Exists(SettingsPath)) return new HomeAwaySettings();
                    // Content that deserializes to null falls back to defaults instead of
                    // returning null.
                    var settings = JsonConvert.DeserializeObject<HomeAwaySettings>(File.ReadToEnd(SettingsPath, Encoding.UTF8)) ?? new HomeAwaySettings();
                    // An explicit null in the JSON overrides the property initializers, so the
                    // lists are restored here.
                    if (settings.ExcludedRoomIds == null) settings.ExcludedRoomIds = new List<int>();
                    if (settings.KnownRooms == null) settings.KnownRooms = new List<KnownRoom>();
                    return settings;
                }
                catch (Exception e)
                {
                    CrestronConsole.PrintLine("[HomeAway] Could not read settings, using defaults: " + e.GetBaseException().Message);
                    return new HomeAwaySettings();
                }
            }
        }

        public static void Save(HomeAwaySettings settings)
        {
            // A null argument writes nothing and leaves any existing file as it is.
            if (settings == null) return;

            lock (Gate)
            {
                try
                {
                    EnsureFolder();

                    string tempPath = SettingsPath + ".tmp";
                    // Passing false overwrites any temporary file left over from an earlier save
                    // that failed.
                    using (var writer = new StreamWriter(tempPath, false))
                    {
                        writer.Write(JsonConvert.SerializeObject(settings, Formatting.Indented));
                    }

                    // File.Move fails when the destination already exists, so the old file is
                    // removed first.
                    if (File.Exists(SettingsPath)) File.Delete(SettingsPath);
                    File.Move(tempPath, SettingsPath);
                }
                catch (Exception e)
                {
                    CrestronConsole.PrintLine("[HomeAway] Could not save settings: " + e.GetBaseException().Message);
                }
            }
        }

        private static void EnsureFolder()
        {
            string path = string.Empty;
            // Empty segments from the leading slash are skipped. The path then grows one level at
            // a time, "/user" then "/user/Data" and so on, and each missing directory is created
            // in turn.
            foreach (string segment in DataPath.Split('/').Where(s => !string.IsNullOrEmpty(s)))
            {
                path += "/" + segment;
                if (!Directory.Exists(path)) Directory.CreateDirectory(path);
            }
        }
    }
}
