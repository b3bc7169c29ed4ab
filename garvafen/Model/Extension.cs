/*
 * Gathers model types and helpers for the client. These include JSON-bound classes for a device
 * address file and for bookmark, standby and connected device lists, a reader that extracts and
 * validates the device IP, weak GC handles turned into IntPtr values, a shared observable list of
 * client pointers and BeamOpProperty, a wide record of values for each property.
 * AQJManager.getAQJIP reads the file, checks that it parses, takes its first property and
 * validates the IP. It records the outcome in the static AQJResult, which callers read after the
 * call.
 */
using BeamOp;
using System.Text;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Threading;
using System.Runtime.InteropServices;
using System.Windows.Controls;
using System.Text.RegularExpressions;
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using System.Security.AccessControl;
using System.Net;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace garvafen.Model
{
    /// <summary>
    /// Shape of the address file, {"DEVICE":{"IP":"..."}}. getAQJIP walks the JObject by hand
    /// instead of deserialising into this class.
    /// </summary>
    public class AQJInfo
    {
        [JsonProperty("DEVICE")]
        public DEVICE device { get; set; }
    }

    public class DEVICE
    {
        public string IP { get; set; }
    }

    internal class AQJManager
    {
        /// <summary>
        /// Byte-backed. eOK is also the value held before any file is read.
        /// </summary>
        public enum AqjResult : byte
        { 
            eOK=0x00,
            eFormatError=0x01
        }

        private static AqjResult _aqjResult = AqjResult.eOK;
        public static AqjResult AQJResult { get { return _aqjResult; } }

        /// <summary>
        /// Returns true only for text whose trimmed form starts and ends with matching braces or
        /// brackets and which JToken.Parse accepts. Null, empty or whitespace input returns false.
        /// </summary>
        private static bool IsValidJson(string strInput)
        {
            if (string.IsNullOrWhiteSpace(strInput))
            {
                return false;
            }
            strInput = strInput.Trim();
            if ((strInput.StartsWith("{") && strInput.EndsWith("}")) || //For object
                (strInput.StartsWith("[") && strInput.EndsWith("]"))) //For array
            {
                try
                {
                    var obj = JToken.Parse(strInput);
                    return true;
                }
                catch (JsonReaderException jex)
                {
                    //Exception in parsing json
                    return false;
                }
                catch (Exception ex) //some other exception
                {
                    return false;
                }
            }
            else
            {
                return false;
            }
        }

        public static string getAQJIP(string strPath)
        {
            string strIPAddress = string.Empty;

            try
            {
                JObject jObj = JObject.Parse(File.ReadAllText(strPath));
                // Re-serialising a parsed JObject with Formatting.None always produces text
                // wrapped in braces, so the check below passes whenever the parse above succeeded.
                // Parse failures end up in the catch block.
                string strFormat = jObj.ToString(Formatting.None);

                bool isValidJsonFormat = IsValidJson(strFormat);

                if (isValidJsonFormat)
                {
                    // Set to an error first, so every path that does not reach a valid address
                    // leaves eFormatError, for example a first property not named DEVICE.
                    _aqjResult = AqjResult.eFormatError;

                    // Only the first property counts, so {"X":1,"DEVICE":{...}} is rejected. An
                    // empty {} makes First throw, which the catch block reports as a format error.
                    JProperty jProperty = jObj.Properties().First();

                    if (jProperty.Name == "DEVICE")
                    {
                        // Takes the property's object value only if it has an IP key. Otherwise
                        // device is null, the next line throws, and the catch block handles it.
                        JObject device = jProperty.Children<JObject>().FirstOrDefault(o => o["IP"] != null);
                        string strTmp = device["IP"].ToString();

                        bool ret = Regex.IsMatch(strTmp, @"^((2[0-4]\d|25[0-5]|[01]?\d\d?)\.){3}(2[0-4]\d|25[0-5]|[01]?\d\d?)$");

                        if (ret)
                        {
                            IPAddress outIPAddr;
                            if (IPAddress.TryParse(strTmp, out outIPAddr))
                            {
                                // The returned text is IPAddress.ToString(), not the raw string
                                // read from the file.
                                strIPAddress = outIPAddr.ToString();
                                _aqjResult = AqjResult.eOK;
                            }
                        }
                        else
                        {
                            _aqjResult = AqjResult.eFormatError;
                            strIPAddress = string.Empty;
                        }
                    }
                }
                else
                {
                    _aqjResult = AqjResult.eFormatError;
                    strIPAddress = string.Empty;
                }
            }
            catch (System.Exception e)
            {
                // Any exception, including a missing file, bad JSON, a missing IP or a failed
                // parse, yields an empty string and eFormatError.
                _aqjResult = AqjResult.eFormatError;
                strIPAddress = string.Empty;
            }

            // An empty string means failure. AQJResult distinguishes the outcome only until the
            // next call overwrites it.
            return strIPAddress;
        }
    }

    public static class ObjectHandleExtensions
    {
        public static IntPtr ToIntPtr(this object target)
        {
            // Each call allocates a new weak handle. A weak handle does not keep the target alive,
            // so its Target can become null once the object is collected.
            return GCHandle.Alloc(target, GCHandleType.Weak).ToIntPtr();
        }
        public static GCHandle ToGcHandle(this object target)
        {
            return GCHandle.Alloc(target, GCHandleType.Weak);
        }

        public static IntPtr ToIntPtr(this GCHandle target)
        {
            return GCHandle.ToIntPtr(target);
        }
    }

    // BeamOp Client List 으로써 BeamOp Core Interop에서 리스트 업데이트 이후 beamop client list를 관리 함.
    internal class BeamOpClientModel
    {
        /// <summary>
        /// Created on first read and then shared process-wide. As an ObservableCollection, it
        /// raises CollectionChanged for bound views when pointers are added or removed.
        /// </summary>
        private static System.Collections.ObjectModel.ObservableCollection<IntPtr> beamopclientlist;

        public static System.Collections.ObjectModel.ObservableCollection<IntPtr> BeamOpClientList
        {
            get
            {
                if (beamopclientlist == null)
                {
                    beamopclientlist = new System.Collections.ObjectModel.ObservableCollection<IntPtr>();
                }
                return beamopclientlist;
            }
        }
    }

    public class UserProfile
    {
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
        public StringBuilder name;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
        public StringBuilder organization;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 4)]
        public StringBuilder country_code;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 16)]
        public StringBuilder locale;

        public OperatingSystem os;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
        public StringBuilder os_details;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
        public StringBuilder extra_field;
    }

    // Maintaining full list of all Beamop properties
    public class BeamOpProperty
    {
        public string PropertyName { get; set; }

        public uint ClientID { get; set; }

        public string DeviceName { get; set; }

        public ManagedContentID ContentID { get; set; }

        public string MacAddress { get; set; }

        public string IpAddress { get; set; }

        public ushort Port { get; set; }

        public bool PropertyValue { get; set; }

        public ManagedResults ReturnResult { get; set; }

        public ManagedPresentationPositon ReturnPosition { get; set; }

        public ManagedOperations ReturnStreamOperation { get; set; }

        public ManagedReasons ReturnReasons { get; set; }

        public ManagedResolution ReturnResolution { get; set; }

        public uint ReturnNumofView { get; set; }

        public string ModelName { get; set; }

        public string ProtoVer { get; set; }

        public string ClientUID { get; set; }

        public int ErrorCode { get; set; }

        public int Reason { get; set; }

        public ManagedPinCodeConfig PinCodeConfig { get; set; }

        public ManagedDeviceState OldState { get; set; }

        public ManagedDeviceState NewState { get; set; }

        public ManagedStreamLayoutPosition LayoutPos { get; set; }

        public ManagedStreamLayoutRect LayoutRect { get; set; }

        public uint StreamID { get; set; }

        public string Vendor { get; set; }

        public ManagedStreamDirection StreamDir { get; set; }

        public byte[] RvBuffer { get; set; }

        public IntPtr RvBufferPtr { get; set; }

        public int DataSize { get; set; }

        public string StandbyJsonString { get; set; }

        public string ConnectedJsonString { get; set; }

        public string BookmarkJsonString { get; set; }

        public string ReplaceString { get; set; }

        public uint PropertyValueUint { get; set; }

        public int CaptureFps { get; set; }

        public int EncodingFps { get; set; }

        public ManagedServerCapabilities ServerCap { get; set; }

        public string ServerCapOpt { get; set; }

        public override bool Equals(object obj)
        {
            // Equality compares only PropertyName and PropertyValue. ClientID and every other
            // field are ignored, so entries for different clients with the same name and flag
            // compare equal.
            if (!(obj is BeamOpProperty other))
                return false;

            return PropertyName == other.PropertyName && PropertyValue == other.PropertyValue;
        }

        public override int GetHashCode()
        {
            return (PropertyName, PropertyValue).GetHashCode();
        }
    }

    public class Bookmark
    {
        /// <summary>
        /// Because the list is initialised, deserialising JSON without a FavoriteList key leaves it
        /// empty. StandbyList and ConnectedList below have no initialiser and stay null in that
        /// case.
        /// </summary>
        [JsonProperty("FavoriteList")]
        public List<DeviceInfo> BookmarkList { get; set; } = new List<DeviceInfo>();
    }

    public class Standby
    {
        [JsonProperty("StandbyList")]
        public List<DeviceInfo> StandbyList { get; set; }
    }

    public class Connected
    {
        [JsonProperty("ConnectedList")]
        public List<DeviceInfo> ConnectedList { get; set; }
    }

    public class DeviceInfo
    {
        /// <summary>
        /// Maps to the mixed-case key "Name", while every other property uses an upper-case key
        /// spelled like the property itself.
        /// </summary>
        [JsonProperty("Name")]
        public string NAME { get; set; }

        [JsonProperty("IP")]
        public string IP { get; set; }

        [JsonProperty("PORT")]
        public ushort PORT { get; set; }

        [JsonProperty("MAC")]
        public string MAC { get; set; }

        [JsonProperty("UID")]
        public string UID { get; set; }

        [JsonProperty("MANUAL")]
        public bool MANUAL { get; set; }

        [JsonProperty("BOOKMARKED")]
        public bool BOOKMARKED { get; set; }

        [JsonProperty("MUTED")]
        public bool MUTED { get; set; }

        [JsonProperty("LOCKED")]
        public bool LOCKED { get; set; }

        [JsonProperty("REMOTE_VIEW_ENABLED")]
        public bool REMOTE_VIEW_ENABLED { get; set; }

        /// <summary>
        /// Deserialisation requires a value that fits in a byte, from 0 to 255.
        /// </summary>
        [JsonProperty("STATE")]
        public byte STATE { get; set; }

        [JsonProperty("STREAM_ID")]
        public uint STREAM_ID { get; set; }

        [JsonProperty("STREAM_LAYOUT_POSITION")]
        public int STREAM_LAYOUT_POSITION { get; set; }

        [JsonProperty("STREAM_LAYOUT_RECT_X")]
        public int STREAM_LAYOUT_RECT_X { get; set; }

        [JsonProperty("STREAM_LAYOUT_RECT_Y")]
        public int STREAM_LAYOUT_RECT_Y { get; set; }

        [JsonProperty("STREAM_LAYOUT_RECT_WIDTH")]
        public int STREAM_LAYOUT_RECT_WIDTH { get; set; }

        [JsonProperty("STREAM_LAYOUT_RECT_HEIGHT")]
        public int STREAM_LAYOUT_RECT_HEIGHT { get; set; }

        [JsonProperty("NUM_OF_PROJECTINGS")]
        public int NUM_OF_PROJECTINGS { get; set; }

        [JsonProperty("MODEL")]
        public string MODEL { get; set; }
    }
}
