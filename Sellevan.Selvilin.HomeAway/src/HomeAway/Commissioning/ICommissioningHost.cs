/*
 * Declares what the commissioning API needs from a driver instance. It offers read-only views of
 * status, coverage, the slot grid, rooms, tile settings, event windows and the event log, plus a
 * troubleshooter run. The actions that change settings or drive the house each return a
 * CommissioningActionResult.
 */
using System.Collections.Generic;
using Sellevan.HomeAway.Engine.Troubleshooting;

namespace Sellevan.Selvilin.HomeAway.Commissioning
{
    /// <summary>
    /// What the commissioning API asks of the driver instance it serves.
    /// </summary>
    public interface ICommissioningHost
    {
        string DriverVersion { get; }
        CommissioningStatus GetStatus();
        CoverageView GetCoverage();
        SlotGridView GetSlotGrid();
        IReadOnlyList<RoomView> GetRooms();
        CommissioningActionResult SetRoomIncluded(int roomId, bool included);
        TileSettings GetTile();
        CommissioningActionResult SetTile(TileSettings tile);
        EventWindowsView GetEventWindows();
        IReadOnlyList<EventLogEntry> GetEventLog();
        TroubleshootReport RunTroubleshooter();
        CommissioningActionResult SetAwayMode(bool away);
        CommissioningActionResult ForceRecord();
        CommissioningActionResult RecallScene(int sceneId);
    }
}
