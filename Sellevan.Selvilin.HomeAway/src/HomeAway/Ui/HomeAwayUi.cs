/*
 * Writes the panel's UI definition XML as one string: a tile, a main page, a rooms page and a
 * confirmation alert. The licence flag decides whether a licence notice and the go-away button
 * appear. Each room adds one checkbox whose bound names carry the room id. Braced labels and
 * command: actions are matched by name, so a name changed here no longer lines up with what the
 * driver publishes or handles.
 */
using System.Collections.Generic;
using System.Text;

namespace Sellevan.Selvilin.HomeAway.Ui
{
    /// <summary>
    /// Builds the panel's UI definition: a main page, a room selection page and the
    /// confirmation shown before going away. Labels in braces are bound to values the driver publishes.
    /// </summary>
    public static class HomeAwayUi
    {
        /// <summary>
        /// These ids are also written literally into the XML below, so each constant and its
        /// literal have to match.
        /// </summary>
        public const string MainPageId = "MainPage";
        public const string RoomsPageId = "RoomsPage";
        public const string ConfirmAwayId = "confirmAway";

        public static string Build(bool licensed, IEnumerable<RoomTile> rooms, bool showOnHomePage, bool showOnRoomPage)
        {
            var builder = new StringBuilder();
            builder.AppendLine("<?xml version=\"1.0\" encoding=\"utf-8\"?>");
            builder.AppendLine("<uidefinition>");
            builder.AppendLine("  <version ver=\"1.0\" />");
            // The tile opens MainPage. Its two visibility flags are written as "#true" or "#false"
            // through XmlBool.
            builder.AppendLine("  <tile icon=\"{tileIcon}\" status=\"{tileStatus}\" showinhomepage=\"" + XmlBool(showOnHomePage) + "\" showinroompage=\"" + XmlBool(showOnRoomPage) + "\" navigation=\"show:MainPage\" />");
            builder.AppendLine("  <layouts>");

            builder.AppendLine("    <layout id=\"MainPage\" title=\"Vacation Mode\" isdefaultlayout=\"#true\">");
            builder.AppendLine("      <controls>");
            builder.AppendLine("        <subheader id=\"shMode\" label=\"Vacation Mode\" />");
            builder.AppendLine("        <textdisplay id=\"modeText\" title=\"Status\" line1label=\"{modeStatusText}\" />");
            if (!licensed)
            {
                builder.AppendLine("        <textdisplay id=\"licenceText\" title=\"Licence\" line1label=\"Driver not licensed. Nothing is recorded or replayed until a licence key is entered in the driver configuration.\" />");
            }
            builder.AppendLine("        <button id=\"checking\" icon=\"#icSpinner\" label=\"Checking recorded data\" action=\"command:null\" visible=\"{checkingData}\" />");
            // Without a licence the go-away button is left out entirely, so the confirmation
            // cannot be opened from the main page. The come-back button is still written, so an
            // active away mode can be stopped.
            if (licensed)
            {
                builder.AppendLine("        <button id=\"goAway\" icon=\"#icLeaveHome\" label=\"I'm going away\" navigation=\"showalert:confirmAway\" visible=\"{inactiveMode}\" />");
            }
            builder.AppendLine("        <button id=\"comeBack\" icon=\"#icArriveHome\" label=\"I'm back\" action=\"command:stopAwayMode\" visible=\"{activeMode}\" />");
            builder.AppendLine("        <subheader id=\"shRooms\" label=\"Rooms\" />");
            builder.AppendLine("        <button id=\"roomsNav\" label=\"Choose rooms\" navigation=\"show:RoomsPage\" action=\"command:refreshRooms\" />");
            builder.AppendLine("      </controls>");
            builder.AppendLine("    </layout>");

            builder.AppendLine("    <layout id=\"RoomsPage\" title=\"Rooms\" isdefaultlayout=\"#false\">");
            builder.AppendLine("      <controls>");
            builder.AppendLine("        <subheader id=\"shInclude\" label=\"Rooms to simulate\" />");
            builder.AppendLine("        <button id=\"roomsRefresh\" label=\"Refresh rooms\" action=\"command:refreshRooms\" />");
            var anyRoom = false;
            if (rooms != null)
            {
                foreach (var room in rooms)
                {
                    anyRoom = true;
                    // For room 12 this writes id "room12", secondarylabel "{roomStatusText12}" and
                    // value "{roomState12}". Only the name is escaped; the id is an int.
                    builder.AppendLine("        <checkbox id=\"room" + room.Id + "\" label=\"" + Escape(room.Name) + "\" secondarylabel=\"{roomStatusText" + room.Id + "}\" value=\"{roomState" + room.Id + "}\" />");
                }
            }
            // A null sequence and an empty one are treated alike: both show the no-rooms notice.
            if (!anyRoom)
            {
                builder.AppendLine("        <textdisplay id=\"noRooms\" title=\"No rooms yet\" line1label=\"The driver has not read the room list from this processor yet. Press Refresh rooms.\" />");
            }
            builder.AppendLine("      </controls>");
            builder.AppendLine("    </layout>");

            builder.AppendLine("  </layouts>");

            builder.AppendLine("  <alerts>");
            // Proceeding sends startAwayMode and returns to MainPage.
            builder.AppendLine("    <confirmation id=\"confirmAway\" messagelabel=\"Start Vacation Mode now? The house will replay its recorded week, or simulate a lived-in day where nothing has been recorded yet.\" cancelbuttonlabel=\"Cancel\" proceedbuttonlabel=\"Confirm\" proceedaction=\"command:startAwayMode\" navigation=\"show:MainPage\" />");
            builder.AppendLine("  </alerts>");

            builder.AppendLine("</uidefinition>");
            return builder.ToString();
        }

        /// <summary>
        /// The ampersand is replaced first, so the entities added by later replacements are not
        /// escaped twice. For example, "Kid's &amp; Den" becomes "Kid&amp;apos;s &amp;amp; Den". A
        /// null or empty name becomes "Room".
        /// </summary>
        private static string Escape(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return "Room";
            }
            return value.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;")
                        .Replace("\"", "&quot;").Replace("'", "&apos;");
        }

        private static string XmlBool(bool value)
        {
            return value ? "#true" : "#false";
        }

        /// <summary>
        /// An id and a name set once by the constructor; Build reads both to write one checkbox.
        /// </summary>
        public class RoomTile
        {
            public RoomTile(int id, string name)
            {
                Id = id;
                Name = name;
            }

            public int Id { get; private set; }

            public string Name { get; private set; }
        }
    }
}
