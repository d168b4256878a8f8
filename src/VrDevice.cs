/*
 * Holds one tracked device's reported properties and derives a French display label from its
 * class, controller role, serial and, for virtual trackers, the last segment of its type string.
 */
using System;
using System.Collections.Generic;
using Valve.VR;

namespace LunaQuest
{
    /// <summary>Device as reported by OpenVR.</summary>
    class VrDevice
    {
        public uint Index;
        public string Serial = "";
        public string System = "";
        public string Type = "";
        public string ControllerType = "";
        public ETrackedDeviceClass Class;
        public ETrackedControllerRole Role;
        public bool Connected;
        public bool Tracking;
        /// <summary>
        /// Maps the role names found after the last '/' of a virtual tracker's Type to French joint
        /// labels; roles missing here are shown as written.
        /// </summary>
        static readonly Dictionary<string, string> Joints = new Dictionary<string, string>
        {
            {"chest","Torse"}, {"waist","Hanches"}, {"left_elbow","Coude gauche"},
            {"right_elbow","Coude droit"}, {"left_knee","Genou gauche"},
            {"right_knee","Genou droit"}, {"left_foot","Pied gauche"}, {"right_foot","Pied droit"},
        };
        public bool Charging;
        /// <summary>
        /// Starts at -1f instead of 0.
        /// </summary>
        public float Battery = -1f;
        public float X, Y, Z, ForwardX, ForwardZ;
        public bool IsVirtualTracker
        {
            // True only for generic trackers whose System begins with "ALVR", compared without
            // regard to case.
            get { return System.StartsWith("ALVR", StringComparison.OrdinalIgnoreCase) && Class == ETrackedDeviceClass.GenericTracker; }
        }
        public string Label
        {
            get
            {
                switch (Class)
                {
                    case ETrackedDeviceClass.HMD: return "Casque";
                    case ETrackedDeviceClass.Controller:
                        if (Role == ETrackedControllerRole.LeftHand) return "Manette gauche";
                        if (Role == ETrackedControllerRole.RightHand) return "Manette droite";
                        return "Manette";
                    case ETrackedDeviceClass.TrackingReference:
                        return "Base " + Serial;
                    case ETrackedDeviceClass.GenericTracker:
                        if (IsVirtualTracker)
                        {
                            // With no '/' in Type, LastIndexOf returns -1, so the whole string is
                            // used. For example, ".../left_foot" gives "left_foot", which is
                            // labelled "Pied gauche (virtuel)".
                            string role = Type.Substring(Type.LastIndexOf('/') + 1);
                            string joint;
                            return (Joints.TryGetValue(role, out joint) ? joint : role) + " (virtuel)";
                        }
                        return "Tracker " + Serial;
                }
                return Serial;
            }
        }
    }
}
