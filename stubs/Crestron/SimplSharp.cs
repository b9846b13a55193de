// Stand-in for the processor's SimplSharp runtime (Crestron.SimplSharp and its CrestronIO file calls):
// only the members the driver calls, each handed on to .NET on this machine.
using System;
using System.Linq;
using System.Net.NetworkInformation;
using System.Text;

namespace Crestron.SimplSharp
{
    public static class CrestronConsole
    {
        public static void PrintLine(string message) => Console.Out.WriteLine(message);
    }

    public enum eDevicePlatform
    {
        Appliance,
        Server
    }

    public enum eRuntimeEnvironment
    {
        SIMPL,
        SimplSharpPro
    }

    /// <summary>This machine plays a processor running a SIMPL# Pro program.</summary>
    public static class CrestronEnvironment
    {
        public static eDevicePlatform DevicePlatform => eDevicePlatform.Appliance;
        public static eRuntimeEnvironment RuntimeEnvironment => eRuntimeEnvironment.SimplSharpPro;
    }

    /// <summary>The program's start-up parameters.</summary>
    public static class InitialParametersClass
    {
        public static string RoomId { get; set; } = "1";
        public static string ControllerPromptName { get; set; } = Environment.MachineName;
    }

    public static class CrestronEthernetHelper
    {
        public enum ETHERNET_PARAMETER_TO_GET
        {
            GET_MAC_ADDRESS
        }

        /// <summary>
        /// The MAC address of this machine's first running, non-loopback interface, as lowercase hex
        /// pairs joined with '.'; empty when there is none.
        /// </summary>
        public static string GetEthernetParameter(ETHERNET_PARAMETER_TO_GET parameter, short adapter)
        {
            var nic = NetworkInterface.GetAllNetworkInterfaces().FirstOrDefault(n =>
                n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback);
            return nic == null
                ? string.Empty
                : string.Join(".", nic.GetPhysicalAddress().GetAddressBytes().Select(b => b.ToString("x2")));
        }
    }
}

namespace Crestron.SimplSharp.CrestronIO
{
    public static class File
    {
        public static bool Exists(string path) => System.IO.File.Exists(path);
        public static string ReadToEnd(string path, Encoding encoding) => System.IO.File.ReadAllText(path, encoding);
        public static void Delete(string path) => System.IO.File.Delete(path);
        public static void Move(string source, string destination) => System.IO.File.Move(source, destination);
    }

    public static class Directory
    {
        public static bool Exists(string path) => System.IO.Directory.Exists(path);
        public static void CreateDirectory(string path) => System.IO.Directory.CreateDirectory(path);

        /// <summary>The root the program's paths hang from: the file system root.</summary>
        public static string GetApplicationRootDirectory() => "/";
    }

    public static class Path
    {
        public static string Combine(string first, string second) => System.IO.Path.Combine(first, second);
    }

    public class StreamWriter : System.IO.StreamWriter
    {
        public StreamWriter(string path, bool append)
            : base(path, append)
        {
        }
    }
}
