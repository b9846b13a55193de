/*
 * Plain data classes that the commissioning API serialises to JSON for responses and reads from
 * JSON request bodies. Timestamps and day names travel as strings. The only behaviour is in
 * CommissioningActionResult, whose Success and Failure factories pair an Ok flag with a message.
 */
using System.Collections.Generic;

namespace Sellevan.Selvilin.HomeAway.Commissioning
{
    /// <summary>
    /// The models the local commissioning web UI reads and sends.
    /// </summary>
    public class CommissioningStatus
    {
        public bool AwayMode { get; set; }
        public string AwayModeSince { get; set; }

        public bool ProcessorApiConnected { get; set; }
        public string ProcessorApiError { get; set; }

        public bool Licensed { get; set; }
        public string LastRecordedAt { get; set; }
        public int SavesToday { get; set; }

        public int RoomCount { get; set; }
        public int ParticipatingRoomCount { get; set; }
        public int SceneCount { get; set; }

        public bool ReadyForAwayMode { get; set; }

        public string Mode { get; set; }
        public string PlannedMode { get; set; }

        public int CoveragePercent { get; set; }

        /// <summary>
        /// Initialised to an empty list, so a status that adds no rooms serialises an empty array
        /// rather than null.
        /// </summary>
        public List<string> RoomsThatCannotSimulate { get; set; } = new List<string>();

        public string LastEvent { get; set; }
        public string LastEventTime { get; set; }
    }

    public class DayCoverageView
    {
        public string Day { get; set; }
        public int DayIndex { get; set; }
        public int FilledSlots { get; set; }
        public int TotalSlots { get; set; }
        public int Percent { get; set; }
        public bool IsSufficient { get; set; }
    }

    public class CoverageView
    {
        public int FilledSlots { get; set; }
        public int TotalSlots { get; set; }
        public int Percent { get; set; }
        public int RequiredSlotsPerDay { get; set; }
        public int RequiredPercentPerDay { get; set; }

        public bool CanEnterAwayMode { get; set; }
        /// <summary>
        /// Like Days below, this starts as an empty list, so it serialises as an empty array when
        /// nothing is added.
        /// </summary>
        public List<string> DaysNeedingCopy { get; set; } = new List<string>();
        public string DonorDay { get; set; }
        public string RichestDay { get; set; }
        public List<DayCoverageView> Days { get; set; } = new List<DayCoverageView>();
    }

    public class SlotGridRow
    {
        public string Day { get; set; }
        public int DayIndex { get; set; }
        public List<int> Counts { get; set; } = new List<int>();
    }

    public class SlotGridView
    {
        public int SlotsPerDay { get; set; }
        public int SlotMinutes { get; set; }
        public List<SlotGridRow> Rows { get; set; } = new List<SlotGridRow>();
    }

    public class RoomView
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public bool Included { get; set; }
        public bool IsWholeHouse { get; set; }
    }

    public class SetRoomRequest
    {
        /// <summary>
        /// CommissioningApi rejects a RoomId of zero or less with a 400. A body that omits the id
        /// deserialises to 0, so it is rejected too.
        /// </summary>
        public int RoomId { get; set; }
        /// <summary>
        /// A body that omits Included deserialises to false and is passed to the host that way.
        /// </summary>
        public bool Included { get; set; }
    }

    public class TileSettings
    {
        /// <summary>
        /// Both flags come straight from the POST body. A body of {} turns both off.
        /// </summary>
        public bool ShowOnHomePage { get; set; }
        public bool ShowOnRoomPage { get; set; }
    }

    public class SetModeRequest
    {
        /// <summary>
        /// A missing or empty body is rejected. A body that omits Away reaches the host as false.
        /// </summary>
        public bool Away { get; set; }
    }

    public class RecallSceneRequest
    {
        /// <summary>
        /// A SceneId of zero or less, including an omitted one, is rejected before the host is
        /// called.
        /// </summary>
        public int SceneId { get; set; }
    }

    public class EventWindowsView
    {
        public string MorningStart { get; set; }
        public string MorningEnd { get; set; }
        public string EveningStart { get; set; }
        public string EveningEnd { get; set; }

        public string MorningRange { get; set; }
        public string EveningRange { get; set; }

        public int MinDurationMinutes { get; set; }
        public int MaxDurationMinutes { get; set; }
    }

    public class EventLogEntry
    {
        public string Time { get; set; }
        public string Outcome { get; set; }
        public string Message { get; set; }
    }

    public class CommissioningActionResult
    {
        /// <summary>
        /// The parameterless constructor lets JSON deserialisation and object initialisers create
        /// an instance.
        /// </summary>
        public CommissioningActionResult() { }

        public CommissioningActionResult(bool ok, string message)
        {
            Ok = ok;
            Message = message;
        }

        public bool Ok { get; set; }
        public string Message { get; set; }

        /// <summary>
        /// Success and Failure set Ok to true or false and keep the message as given.
        /// </summary>
        public static CommissioningActionResult Success(string message)
        {
            return new CommissioningActionResult(true, message);
        }

        public static CommissioningActionResult Failure(string message)
        {
            return new CommissioningActionResult(false, message);
        }
    }
}
