/*
 * Stand-in for the OpenVR C# binding (Valve.VR) and for the SteamVR runtime behind it, compiled
 * into LunaQuest.exe: only the types and members DesktopViewer.cs and VrDevice.cs use, with a
 * simple implementation of their own. Init succeeds only while a process named vrserver runs.
 * State lives in $LUNAQUEST_STANDIN/vr:
 *  - devices.json: the tracked devices, a JSON array of objects {"class", "serial", "system",
 *    "type", "controller_type", "role", "battery" (fraction, absent or null = no battery status),
 *    "charging", "connected", "tracking", "x", "y", "z", "heading" (degrees, 0 = toward −Z,
 *    90 = toward +X)}, re-read whenever it changes. The first HMD gets index 0, the others follow
 *    from 1 in file order.
 *  - events: lines appended by a user or a test, read from Init on ("menu left|right",
 *    "dashboard open|close|tab", "mouse move <key> <x> <y>", "mouse down|up <key>
 *    left|right|middle <x> <y>", "scroll <key> <ydelta>", "sticks down|up", "quit").
 *  - overlays/: what each overlay shows (see Overlay.cs).
 * Every call comes from DesktopViewer's single loop thread, so nothing is locked.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using System.Web.Script.Serialization;

namespace Valve.VR
{
    public enum EVRInitError { None, Init_NoServer }
    public enum EVRApplicationType { VRApplication_Overlay }
    public enum EVRInputError { None, InvalidHandle, MissingManifest }
    public enum EVREventType
    {
        VREvent_None, VREvent_ButtonPress, VREvent_MouseMove, VREvent_MouseButtonDown, VREvent_MouseButtonUp,
        VREvent_ScrollDiscrete, VREvent_DashboardActivated, VREvent_DashboardDeactivated, VREvent_Quit
    }
    public enum EVRButtonId { k_EButton_ApplicationMenu = 1 }
    public enum EVRMouseButton { Left = 1, Right = 2, Middle = 4 }
    public enum ETrackedControllerRole { Invalid, LeftHand, RightHand }
    public enum ETrackedDeviceClass { Invalid, HMD, Controller, GenericTracker, TrackingReference }
    public enum ETrackedDeviceProperty
    {
        Prop_SerialNumber_String, Prop_TrackingSystemName_String, Prop_RegisteredDeviceType_String,
        Prop_ControllerType_String, Prop_DeviceProvidesBatteryStatus_Bool, Prop_DeviceIsCharging_Bool,
        Prop_DeviceBatteryPercentage_Float
    }
    public enum ETrackedPropertyError { TrackedProp_Success, TrackedProp_InvalidDevice, TrackedProp_UnknownProperty, TrackedProp_BufferTooSmall }
    public enum ETrackingResult { Uninitialized, Running_OK, Running_OutOfRange }
    public enum ETrackingUniverseOrigin { TrackingUniverseSeated, TrackingUniverseStanding }

    /// <summary>3×4 row-major matrix: rotation in m0-m2, m4-m6, m8-m10, translation in m3, m7, m11.</summary>
    public struct HmdMatrix34_t { public float m0, m1, m2, m3, m4, m5, m6, m7, m8, m9, m10, m11; }
    public struct HmdVector2_t { public float v0, v1; }
    public struct TrackedDevicePose_t
    {
        public HmdMatrix34_t mDeviceToAbsoluteTracking;
        public ETrackingResult eTrackingResult;
        public bool bPoseIsValid;
    }
    public struct VRActiveActionSet_t { public ulong ulActionSet; }
    public struct InputDigitalActionData_t { public bool bState; }
    public struct VREvent_t
    {
        public uint eventType;
        public uint trackedDeviceIndex;
        public VREventData data;
    }
    /// <summary>Event details; only the part matching the event type is filled.</summary>
    public struct VREventData
    {
        public VRControllerData controller;
        public VRMouseData mouse;
        public VRScrollData scroll;
    }
    public struct VRControllerData { public uint button; }
    public struct VRMouseData { public float x, y; public uint button; }
    public struct VRScrollData { public float ydelta; }

    public static class OpenVR
    {
        public const uint k_unMaxTrackedDeviceCount = 64;
        public const uint k_unTrackedDeviceIndex_Hmd = 0;

        /// <summary>Non-null only between a successful Init and Shutdown.</summary>
        public static CVRSystem System { get; private set; }
        public static CVROverlay Overlay { get; private set; }
        public static CVRInput Input { get; private set; }

        public static CVRSystem Init(ref EVRInitError error, EVRApplicationType type)
        {
            if (!VrWorld.ServerRuns()) { error = EVRInitError.Init_NoServer; return null; }
            error = EVRInitError.None;
            VrWorld.Begin();
            Overlay = new CVROverlay();
            Input = new CVRInput();
            return System = new CVRSystem();
        }

        /// <summary>Ends the session: its overlays are destroyed, as SteamVR does for an exiting app.</summary>
        public static void Shutdown()
        {
            if (Overlay != null) Overlay.DestroyAll();
            System = null;
            Overlay = null;
            Input = null;
        }

        public static bool IsHmdPresent()
        {
            var hmd = VrWorld.At(k_unTrackedDeviceIndex_Hmd, true);
            return hmd != null && hmd.Connected;
        }
    }

    /// <summary>The runtime's shared state: devices from devices.json, queued events from the events file.</summary>
    static class VrWorld
    {
        internal class Device
        {
            public ETrackedDeviceClass Class;
            public ETrackedControllerRole Role;
            public string Serial, System, Type, ControllerType;
            public float? Battery;
            public bool Charging, Connected, Tracking;
            public float X, Y, Z, Heading;
        }

        /// <summary>By device index; null = empty slot.</summary>
        static Device[] devices = new Device[0];
        static DateTime devicesStamp;
        static long devicesLength = -1;
        /// <summary>Bytes of the events file already read.</summary>
        static long eventsPos;
        internal static readonly Queue<VREvent_t> SystemEvents = new Queue<VREvent_t>();
        /// <summary>"sticks down/up" lines in order, applied one per UpdateActionState so a quick press is not lost.</summary>
        internal static readonly Queue<bool> StickChanges = new Queue<bool>();
        internal static bool Sticks;

        internal static string PathOf(string name)
        {
            return Path.Combine(Environment.GetEnvironmentVariable("LUNAQUEST_STANDIN") ?? "", "vr", name);
        }

        internal static bool ServerRuns() { return Process.GetProcessesByName("vrserver").Length > 0; }

        /// <summary>Starts a session: events written before now are not replayed.</summary>
        internal static void Begin()
        {
            var file = new FileInfo(PathOf("events"));
            eventsPos = file.Exists ? file.Length : 0;
            SystemEvents.Clear();
            StickChanges.Clear();
            Sticks = false;
        }

        /// <summary>The device at an index, re-reading devices.json first when asked and it changed.</summary>
        internal static Device At(uint index, bool reload = false)
        {
            if (reload) LoadDevices();
            return index < devices.Length ? devices[index] : null;
        }

        internal static uint IndexForRole(ETrackedControllerRole role)
        {
            LoadDevices();
            for (uint i = 0; i < devices.Length; i++)
                if (devices[i] != null && devices[i].Class == ETrackedDeviceClass.Controller && devices[i].Role == role)
                    return i;
            return uint.MaxValue;
        }

        static void LoadDevices()
        {
            var file = new FileInfo(PathOf("devices.json"));
            if (!file.Exists) { devices = new Device[0]; devicesLength = -1; return; }
            if (file.LastWriteTimeUtc == devicesStamp && file.Length == devicesLength) return;
            try
            {
                var list = new List<Device> { null };
                foreach (object item in (object[])new JavaScriptSerializer().DeserializeObject(File.ReadAllText(file.FullName)))
                {
                    var e = (Dictionary<string, object>)item;
                    var d = new Device
                    {
                        Serial = Text(e, "serial"), System = Text(e, "system"), Type = Text(e, "type"),
                        ControllerType = Text(e, "controller_type"),
                        Battery = Number(e, "battery"), Charging = Flag(e, "charging", false),
                        Connected = Flag(e, "connected", true), Tracking = Flag(e, "tracking", true),
                        X = Number(e, "x") ?? 0, Y = Number(e, "y") ?? 0, Z = Number(e, "z") ?? 0,
                        Heading = Number(e, "heading") ?? 0
                    };
                    Enum.TryParse(Text(e, "class"), out d.Class);
                    Enum.TryParse(Text(e, "role"), out d.Role);
                    if (d.Class == ETrackedDeviceClass.HMD && list[0] == null) list[0] = d;
                    else list.Add(d);
                }
                devices = list.ToArray();
                devicesStamp = file.LastWriteTimeUtc;
                devicesLength = file.Length;
            }
            catch { }   // a file caught mid-write is read again on the next call
        }

        static string Text(Dictionary<string, object> e, string key)
        {
            object v;
            return e.TryGetValue(key, out v) && v != null ? Convert.ToString(v, CultureInfo.InvariantCulture) : "";
        }

        static float? Number(Dictionary<string, object> e, string key)
        {
            object v;
            return e.TryGetValue(key, out v) && v != null ? Convert.ToSingle(v, CultureInfo.InvariantCulture) : (float?)null;
        }

        static bool Flag(Dictionary<string, object> e, string key, bool missing)
        {
            object v;
            return e.TryGetValue(key, out v) && v is bool ? (bool)v : missing;
        }

        /// <summary>Reads the complete lines appended to the events file since the last read.</summary>
        internal static void ReadEvents()
        {
            string path = PathOf("events");
            if (!File.Exists(path)) return;
            byte[] bytes;
            using (var s = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            {
                if (s.Length < eventsPos) eventsPos = 0;   // truncated or replaced: read it from the start
                if (s.Length == eventsPos) return;
                s.Position = eventsPos;
                bytes = new BinaryReader(s).ReadBytes((int)(s.Length - eventsPos));
            }
            // A last line without its newline yet is left for the next read.
            int end = Array.LastIndexOf(bytes, (byte)'\n') + 1;
            eventsPos += end;
            foreach (string line in Encoding.UTF8.GetString(bytes, 0, end).Split('\n'))
            {
                try { Apply(line.Split(new[] { ' ', '\t', '\r' }, StringSplitOptions.RemoveEmptyEntries)); }
                catch { }   // malformed line: ignored
            }
        }

        static void Apply(string[] w)
        {
            if (w.Length == 0) return;
            var ev = new VREvent_t();
            switch (w[0])
            {
                case "menu":
                    // No controller in that hand: nothing can press its button.
                    ev.trackedDeviceIndex = IndexForRole(w[1] == "left" ? ETrackedControllerRole.LeftHand : ETrackedControllerRole.RightHand);
                    if (ev.trackedDeviceIndex == uint.MaxValue) return;
                    ev.eventType = (uint)EVREventType.VREvent_ButtonPress;
                    ev.data.controller.button = (uint)EVRButtonId.k_EButton_ApplicationMenu;
                    break;
                case "dashboard":
                    if (w[1] == "tab" || w[1] == "close") OpenVR.Overlay.ShowDashboard(w[1] == "tab");
                    if (w[1] == "tab") return;
                    ev.eventType = (uint)(w[1] == "open" ? EVREventType.VREvent_DashboardActivated : EVREventType.VREvent_DashboardDeactivated);
                    break;
                case "quit":
                    ev.eventType = (uint)EVREventType.VREvent_Quit;
                    break;
                case "sticks":
                    StickChanges.Enqueue(w[1] == "down");
                    return;
                case "mouse":
                    int at = w[1] == "move" ? 3 : 4;
                    ev.eventType = (uint)(w[1] == "move" ? EVREventType.VREvent_MouseMove
                        : w[1] == "down" ? EVREventType.VREvent_MouseButtonDown : EVREventType.VREvent_MouseButtonUp);
                    if (at == 4)
                        ev.data.mouse.button = (uint)(w[3] == "right" ? EVRMouseButton.Right : w[3] == "middle" ? EVRMouseButton.Middle : EVRMouseButton.Left);
                    ev.data.mouse.x = float.Parse(w[at], CultureInfo.InvariantCulture);
                    ev.data.mouse.y = float.Parse(w[at + 1], CultureInfo.InvariantCulture);
                    OpenVR.Overlay.Queue(w[2], ev);
                    return;
                case "scroll":
                    ev.eventType = (uint)EVREventType.VREvent_ScrollDiscrete;
                    ev.data.scroll.ydelta = float.Parse(w[2], CultureInfo.InvariantCulture);
                    OpenVR.Overlay.Queue(w[1], ev);
                    return;
                default:
                    return;
            }
            SystemEvents.Enqueue(ev);
        }
    }

    public class CVRSystem
    {
        DateTime serverChecked = DateTime.UtcNow;

        /// <summary>
        /// Poses from devices.json (any origin, no prediction): a rotation about Y by the heading,
        /// so that (−m2, −m10) is the forward direction, and the position in m3, m7, m11.
        /// </summary>
        public void GetDeviceToAbsoluteTrackingPose(ETrackingUniverseOrigin origin, float predictedSeconds, TrackedDevicePose_t[] poses)
        {
            VrWorld.At(0, true);
            for (uint i = 0; i < poses.Length; i++)
            {
                var d = VrWorld.At(i);
                poses[i] = new TrackedDevicePose_t();
                if (d == null) continue;
                double h = d.Heading * Math.PI / 180;
                float c = (float)Math.Cos(h), s = (float)Math.Sin(h);
                poses[i].mDeviceToAbsoluteTracking = new HmdMatrix34_t
                {
                    m0 = c, m2 = -s, m3 = d.X,
                    m5 = 1, m7 = d.Y,
                    m8 = s, m10 = c, m11 = d.Z
                };
                poses[i].bPoseIsValid = d.Tracking && d.Connected;
                poses[i].eTrackingResult = d.Tracking ? ETrackingResult.Running_OK : ETrackingResult.Running_OutOfRange;
            }
        }

        public ETrackedDeviceClass GetTrackedDeviceClass(uint index)
        {
            var d = VrWorld.At(index);
            return d == null ? ETrackedDeviceClass.Invalid : d.Class;
        }

        /// <returns>The value's length plus its terminating NUL, 0 when there is no value.</returns>
        public uint GetStringTrackedDeviceProperty(uint index, ETrackedDeviceProperty prop, StringBuilder value, uint size, ref ETrackedPropertyError error)
        {
            var d = VrWorld.At(index);
            string s = d == null ? null
                : prop == ETrackedDeviceProperty.Prop_SerialNumber_String ? d.Serial
                : prop == ETrackedDeviceProperty.Prop_TrackingSystemName_String ? d.System
                : prop == ETrackedDeviceProperty.Prop_RegisteredDeviceType_String ? d.Type
                : prop == ETrackedDeviceProperty.Prop_ControllerType_String ? d.ControllerType : null;
            value.Length = 0;
            error = d == null ? ETrackedPropertyError.TrackedProp_InvalidDevice
                : string.IsNullOrEmpty(s) ? ETrackedPropertyError.TrackedProp_UnknownProperty
                : s.Length >= size ? ETrackedPropertyError.TrackedProp_BufferTooSmall : ETrackedPropertyError.TrackedProp_Success;
            if (error == ETrackedPropertyError.TrackedProp_Success) value.Append(s);
            return string.IsNullOrEmpty(s) ? 0 : (uint)s.Length + 1;
        }

        public bool GetBoolTrackedDeviceProperty(uint index, ETrackedDeviceProperty prop, ref ETrackedPropertyError error)
        {
            var d = VrWorld.At(index);
            error = d == null ? ETrackedPropertyError.TrackedProp_InvalidDevice : ETrackedPropertyError.TrackedProp_Success;
            if (d == null) return false;
            if (prop == ETrackedDeviceProperty.Prop_DeviceProvidesBatteryStatus_Bool) return d.Battery.HasValue;
            if (prop == ETrackedDeviceProperty.Prop_DeviceIsCharging_Bool) return d.Charging;
            error = ETrackedPropertyError.TrackedProp_UnknownProperty;
            return false;
        }

        public float GetFloatTrackedDeviceProperty(uint index, ETrackedDeviceProperty prop, ref ETrackedPropertyError error)
        {
            var d = VrWorld.At(index);
            bool known = d != null && prop == ETrackedDeviceProperty.Prop_DeviceBatteryPercentage_Float && d.Battery.HasValue;
            error = d == null ? ETrackedPropertyError.TrackedProp_InvalidDevice
                : known ? ETrackedPropertyError.TrackedProp_Success : ETrackedPropertyError.TrackedProp_UnknownProperty;
            return known ? d.Battery.Value : 0;
        }

        public bool IsTrackedDeviceConnected(uint index)
        {
            var d = VrWorld.At(index);
            return d != null && d.Connected;
        }

        public ETrackedControllerRole GetControllerRoleForTrackedDeviceIndex(uint index)
        {
            var d = VrWorld.At(index);
            return d == null ? ETrackedControllerRole.Invalid : d.Role;
        }

        /// <returns>uint.MaxValue when no controller has that role.</returns>
        public uint GetTrackedDeviceIndexForControllerRole(ETrackedControllerRole role)
        {
            return VrWorld.IndexForRole(role);
        }

        /// <summary>
        /// One system event per call, from the events file; once a second it also checks that
        /// vrserver still runs and sends Quit when it is gone, as SteamVR does when it exits.
        /// </summary>
        public bool PollNextEvent(ref VREvent_t ev, uint size)
        {
            if ((DateTime.UtcNow - serverChecked).TotalSeconds >= 1)
            {
                serverChecked = DateTime.UtcNow;
                if (!VrWorld.ServerRuns())
                    VrWorld.SystemEvents.Enqueue(new VREvent_t { eventType = (uint)EVREventType.VREvent_Quit });
            }
            VrWorld.ReadEvents();
            if (VrWorld.SystemEvents.Count == 0) return false;
            ev = VrWorld.SystemEvents.Dequeue();
            return true;
        }

        public void AcknowledgeQuit_Exiting() { }
    }

    /// <summary>Action handles by name; both stick actions read the "sticks down/up" state.</summary>
    public class CVRInput
    {
        readonly Dictionary<string, ulong> handles = new Dictionary<string, ulong>();

        public EVRInputError SetActionManifestPath(string path)
        {
            return File.Exists(path) ? EVRInputError.None : EVRInputError.MissingManifest;
        }

        public EVRInputError GetActionSetHandle(string name, ref ulong handle) { handle = Handle(name); return EVRInputError.None; }
        public EVRInputError GetActionHandle(string name, ref ulong handle) { handle = Handle(name); return EVRInputError.None; }

        ulong Handle(string name)
        {
            ulong h;
            if (!handles.TryGetValue(name, out h)) handles[name] = h = (ulong)handles.Count + 1;
            return h;
        }

        public EVRInputError UpdateActionState(VRActiveActionSet_t[] sets, uint size)
        {
            VrWorld.ReadEvents();
            if (VrWorld.StickChanges.Count > 0) VrWorld.Sticks = VrWorld.StickChanges.Dequeue();
            return EVRInputError.None;
        }

        public EVRInputError GetDigitalActionData(ulong action, ref InputDigitalActionData_t data, uint size, ulong restrictToDevice)
        {
            string name = null;
            foreach (var kv in handles) if (kv.Value == action) name = kv.Key;
            if (name == null) return EVRInputError.InvalidHandle;
            data.bState = VrWorld.Sticks && (name.EndsWith("/left_stick") || name.EndsWith("/right_stick"));
            return EVRInputError.None;
        }
    }
}
