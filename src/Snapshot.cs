/*
 * One poll's result: what TakeSnapshot found about the runtime, the streamer install and the
 * headset over adb. Fields stay at their defaults when a step was skipped.
 */
namespace LunaQuest
{
    /// <summary>State of the PC side and the headset at one poll.</summary>
    class Snapshot
    {
        public bool AdbFound, SessionFound, DriverRegistered, HasWiredClient, Forwarded, ClientRunning, SteamVrRunning;
        /// <summary>Serial and adb state ("device", "unauthorized", ...) of the chosen headset.</summary>
        public string Serial, State;
        public string Model, AlvrPackage;
        /// <summary>The install folder when valid, else null.</summary>
        public string AlvrFolder;
        /// <summary>Headset battery in percent, -1 when unknown.</summary>
        public int Battery = -1;

        /// <summary>A headset is listed and has accepted USB debugging.</summary>
        public bool Ready { get { return Serial != null && State == "device"; } }
    }
}
