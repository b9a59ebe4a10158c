/*
 * Stand-in for OpenVR's IVRSystem (CVRSystem): the tracked devices and the system events. Devices
 * come from $SUNQUEST_STANDIN/openvr/devices, re-read whenever the file changes, one device a line,
 * the line's rank being the device index (put the headset first):
 *   class|serial|connected|battery|charging|role|x y z|tracked|virtual
 * class: HMD, Controller, GenericTracker or TrackingReference; connected, charging, tracked,
 * virtual: 1 or 0; battery: 0 to 1, or -1 for a device without one; role: left, right or -;
 * x y z: position in metres (y up, -z forward); virtual 1: a tracker created by ALVR's body
 * tracking (tracking system alvr_server, else lighthouse). PollNextEvent gives the menu presses
 * of the events file, and VREvent_Quit once the vrserver process has gone.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace Valve.VR
{
    /// <summary>
    /// Answers device class, connection, property and pose queries from the rows of the devices
    /// file, which is parsed again only when its last write time changes, and hands out the events
    /// that PumpEvents queued, plus one VREvent_Quit once no vrserver process is found.
    /// </summary>
    public class CVRSystem
    {
        private class Device
        {
            public ETrackedDeviceClass Class;
            public string Serial;
            public bool Connected, Charging, Tracked, Virtual;
            public float Battery;
            public ETrackedControllerRole Role;
            public float X, Y, Z;
        }

        internal readonly Queue<VREvent_t> Events = new Queue<VREvent_t>();
        private List<Device> devices = new List<Device>();
        private DateTime devicesStamp;
        private int serverChecked = Environment.TickCount;
        private bool quitSent;

        private List<Device> Devices()
        {
            string path = Path.Combine(OpenVR.Dir, "devices");
            DateTime stamp = File.Exists(path) ? File.GetLastWriteTimeUtc(path) : DateTime.MinValue;
            if (stamp == devicesStamp) return devices;
            List<Device> list = new List<Device>();
            foreach (string[] f in OpenVR.Table("devices"))
            {
                string[] xyz = f[6].Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                list.Add(new Device
                {
                    Class = (ETrackedDeviceClass)Enum.Parse(typeof(ETrackedDeviceClass), f[0].Trim()),
                    Serial = f[1].Trim(),
                    Connected = f[2].Trim() == "1",
                    Battery = float.Parse(f[3], CultureInfo.InvariantCulture),
                    Charging = f[4].Trim() == "1",
                    Role = f[5].Trim() == "left" ? ETrackedControllerRole.LeftHand
                        : f[5].Trim() == "right" ? ETrackedControllerRole.RightHand : ETrackedControllerRole.Invalid,
                    X = float.Parse(xyz[0], CultureInfo.InvariantCulture),
                    Y = float.Parse(xyz[1], CultureInfo.InvariantCulture),
                    Z = float.Parse(xyz[2], CultureInfo.InvariantCulture),
                    Tracked = f[7].Trim() == "1",
                    Virtual = f[8].Trim() == "1",
                });
            }
            devices = list;
            devicesStamp = stamp;
            return devices;
        }

        private Device At(uint index)
        {
            List<Device> list = Devices();
            return index < list.Count ? list[(int)index] : null;
        }

        public bool PollNextEvent(ref VREvent_t pEvent, uint uncbVREvent)
        {
            OpenVR.PumpEvents();
            // SteamVR going away is told once, checked at most every second.
            if (!quitSent && Environment.TickCount - serverChecked >= 1000)
            {
                serverChecked = Environment.TickCount;
                if (!OpenVR.ServerRunning())
                {
                    quitSent = true;
                    Events.Enqueue(new VREvent_t { eventType = (uint)EVREventType.VREvent_Quit });
                }
            }
            if (Events.Count == 0) return false;
            pEvent = Events.Dequeue();
            return true;
        }

        public ETrackedDeviceClass GetTrackedDeviceClass(uint unDeviceIndex)
        {
            Device d = At(unDeviceIndex);
            return d == null ? ETrackedDeviceClass.Invalid : d.Class;
        }

        public bool IsTrackedDeviceConnected(uint unDeviceIndex)
        {
            Device d = At(unDeviceIndex);
            return d != null && d.Connected;
        }

        public uint GetTrackedDeviceIndexForControllerRole(ETrackedControllerRole unDeviceType)
        {
            List<Device> list = Devices();
            for (int i = 0; i < list.Count; i++)
                if (list[i].Class == ETrackedDeviceClass.Controller && list[i].Connected && list[i].Role == unDeviceType) return (uint)i;
            return OpenVR.k_unTrackedDeviceIndexInvalid;
        }

        public uint GetStringTrackedDeviceProperty(uint unDeviceIndex, ETrackedDeviceProperty prop, StringBuilder pchValue, uint unBufferSize, ref ETrackedPropertyError pError)
        {
            Device d = At(unDeviceIndex);
            // Only the serial number and the tracking system name are answered; SteamVR serves
            // many more string properties, which this stub reports as TrackedProp_UnknownProperty.
            string value = d == null ? null
                : prop == ETrackedDeviceProperty.Prop_SerialNumber_String ? d.Serial
                : prop == ETrackedDeviceProperty.Prop_TrackingSystemName_String ? (d.Virtual ? "alvr_server" : "lighthouse") : null;
            pError = d == null ? ETrackedPropertyError.TrackedProp_InvalidDevice
                : value == null ? ETrackedPropertyError.TrackedProp_UnknownProperty : ETrackedPropertyError.TrackedProp_Success;
            if (value == null) return 0;
            pchValue.Clear();
            pchValue.Append(value.Length < unBufferSize ? value : value.Substring(0, (int)unBufferSize - 1));
            return (uint)value.Length + 1;
        }

        public float GetFloatTrackedDeviceProperty(uint unDeviceIndex, ETrackedDeviceProperty prop, ref ETrackedPropertyError pError)
        {
            Device d = At(unDeviceIndex);
            bool known = d != null && prop == ETrackedDeviceProperty.Prop_DeviceBatteryPercentage_Float && d.Battery >= 0;
            pError = d == null ? ETrackedPropertyError.TrackedProp_InvalidDevice
                : known ? ETrackedPropertyError.TrackedProp_Success : ETrackedPropertyError.TrackedProp_UnknownProperty;
            return known ? d.Battery : 0f;
        }

        public bool GetBoolTrackedDeviceProperty(uint unDeviceIndex, ETrackedDeviceProperty prop, ref ETrackedPropertyError pError)
        {
            Device d = At(unDeviceIndex);
            bool known = d != null && prop == ETrackedDeviceProperty.Prop_DeviceIsCharging_Bool && d.Battery >= 0;
            pError = d == null ? ETrackedPropertyError.TrackedProp_InvalidDevice
                : known ? ETrackedPropertyError.TrackedProp_Success : ETrackedPropertyError.TrackedProp_UnknownProperty;
            return known && d.Charging;
        }

        public void GetDeviceToAbsoluteTrackingPose(ETrackingUniverseOrigin eOrigin, float fPredictedSecondsToPhotonsFromNow, TrackedDevicePose_t[] pTrackedDevicePoseArray)
        {
            List<Device> list = Devices();
            for (int i = 0; i < pTrackedDevicePoseArray.Length; i++)
            {
                Device d = i < list.Count ? list[i] : null;
                TrackedDevicePose_t pose = new TrackedDevicePose_t();
                if (d != null)
                {
                    // Upright, at the device's position.
                    pose.mDeviceToAbsoluteTracking = new HmdMatrix34_t { m0 = 1, m5 = 1, m10 = 1, m3 = d.X, m7 = d.Y, m11 = d.Z };
                    pose.bDeviceIsConnected = d.Connected;
                    pose.bPoseIsValid = d.Connected && d.Tracked;
                }
                pTrackedDevicePoseArray[i] = pose;
            }
        }
    }
}
