/*
 * Turns the BeamOp client wrapper's callbacks into one observable property for the user interface,
 * and loads and saves the bookmarked-device list as JSON. Each overridden callback packs its
 * arguments into a new BeamOpProperty, with PropertyName set to the callback's own method name,
 * and assigns it to NotifyBeamOpPropertyChange. That setter raises PropertyChanged every time, so
 * a subscriber reads the property and switches on PropertyName. Some callbacks first update shared
 * static state (device lists, the IP-to-UID map, the repeated-device map), so handlers already see
 * the new data when notified. Bookmark reads its file on every get and rewrites it on every set.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using BeamOp;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace garvafen.Model
{

    /// <summary>
    /// The one client object for the program: it overrides the wrapper's event callbacks, and each
    /// one reports the event through NotifyBeamOpPropertyChange rather than through a separate
    /// event.
    /// </summary>
    public sealed class MyBeamOpClient : BeamOpClientWrapper, IDisposable
    {
        #region Singleton
        /// <summary>
        /// Created once, when the type is initialised; the private constructor leaves this the only
        /// instance, so all callbacks and all subscribers meet on this object.
        /// </summary>
        public static MyBeamOpClient Instance { get; } = new MyBeamOpClient();

        /// <summary>
        /// Static cache of the last bookmark list read or assigned; the getter falls back to it
        /// when reading the file throws.
        /// </summary>
        private static Bookmark _bookmark = null;
        /// <summary>
        /// Private so that no second client can be built beside Instance.
        /// </summary>
        private MyBeamOpClient() { }


        /// <summary>
        /// Runs only if Dispose() was never called, because Dispose() suppresses finalization.
        /// </summary>
        ~MyBeamOpClient()
        {
            // Passes false so the dispose logic knows it runs from the finalizer and not from an
            // explicit Dispose call.
            Dispose(false);
        }
        #endregion

        #region InterruptActuator
        /// <summary>
        /// The only event a subscriber needs; callbacks raise it with the name
        /// NotifyBeamOpPropertyChange, and the event data lives in that property's value, not in
        /// the event arguments.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// StandbyList, ConnectedList 를 Access 하는 용도의 Standby, Connected 객체
        /// corresponding tags are [sEStandby], [sEConnected]
        /// </summary>
        public static Standby Standby { get; private set; }


        /// <summary>
        /// Replaced as a whole, together with Standby, each time OnUpdateDeviceList runs; both stay
        /// null until the first device-list update arrives.
        /// </summary>
        public static Connected Connected { get; private set; }

        /// <summary>
        /// Key: UID 
        /// Value: MAC
        /// </summary>
        public static Dictionary<string, string> RepeatedDevice { get; private set; }

        /// <summary>

        /// IP계산을 편하게 하기위해 ip : uid 로 별도의 map을 준비한다.

        /// </summary>

        public static Dictionary<string, string> IPandUIDMap = new Dictionary<string, string>();

        /// <summary>
        /// Bookmark List가 저장/로드 되는 파일명
        /// </summary>
        public string BookmarkListFileFullName { get; set; }

        /// <summary>
        /// 즐겨찾기된 기기들의 모음
        /// </summary>
        public Bookmark Bookmark
        {
            // Re-reads and deserializes the file on every access, so callers get a new object each
            // time and changes made to it are not saved until it is assigned back through the
            // setter.
            get
            {
                // A missing file, a null file name or malformed JSON all throw here; the exception
                // is only written to the console, and _bookmark keeps whatever it held before.
                try
                {
                    _bookmark = JsonConvert.DeserializeObject<Bookmark>(File.ReadAllText(BookmarkListFileFullName));
                }
                catch (Exception exc)
                {
                    Console.WriteLine("Exception {0}", exc.Message);
                }

                // Covers both a first-time failure and a file whose JSON deserializes to null, so
                // the getter never returns null.
                _bookmark = _bookmark ?? new Bookmark();
                return _bookmark;
            }

            // Saving replaces the whole file: the list is serialized again in full and written
            // over the old file, which stays as it was when the list cannot be serialized or the
            // file cannot be opened.
            set
            {
                _bookmark = value;

                try
                {
                    // The listed names are matched exactly, case included, against the JSON
                    // property names, so only the fields outside this list (the device's lasting
                    // identity) reach the file; connection, stream and layout state is never
                    // stored.
                    JsonSerializerSettings settings = new JsonSerializerSettings
                    {
                        ContractResolver = new IgnorePropertiesResolver(new[] { "UID", "PORT", "MANUAL", "BOOKMARKED", "MUTED", "LOCKED", "REMOTE_VIEW_ENABLED", "STATE", "STREAM_ID", "STREAM_LAYOUT_POSITION", "STREAM_LAYOUT_RECT_X", "STREAM_LAYOUT_RECT_Y", "STREAM_LAYOUT_RECT_WIDTH", "STREAM_LAYOUT_RECT_HEIGHT", "NUM_OF_PROJECTINGS" ,"MODEL"}),

                    };
                    // Failures while writing are only logged to the console; the assigned value
                    // still stays in _bookmark.
                    File.WriteAllText(BookmarkListFileFullName, JsonConvert.SerializeObject(_bookmark, settings));
                }
                catch (Exception exc)
                {
                    Console.WriteLine("Exception {0}", exc.Message);
                }
            }
        }
        

        /// <summary>
        /// Asks the native layer afresh on every read; nothing is cached here.
        /// </summary>
        public bool IsSourceEngineStart => ManagedGetSourceEngineStatus();

        /// <summary>
        /// Single channel for every event: readers take the current value and branch on its
        /// PropertyName, which holds the name of the callback that produced it.
        /// </summary>
        public BeamOpProperty NotifyBeamOpPropertyChange
        {
            get { return notifyBeamOpPropertyChange; }
            set
            {
                // The same static lock is already held by OnDeviceAdded and onVCStatusChange when
                // they get here; Monitor locks are re-entrant on one thread, so the nested lock
                // goes through.
                lock (_lock)
                {
                    // RaiseHandler stores the value and always raises PropertyChanged, even if an
                    // equal value is assigned again, so two identical events in a row both reach
                    // subscribers. Handlers run synchronously, on the calling thread, inside this
                    // lock.
                    RaiseHandler(ref notifyBeamOpPropertyChange, value, "NotifyBeamOpPropertyChange");
                }

            }
        }


        /// <summary>
        /// Standard dispose pattern: true marks an explicit call, and suppressing finalization
        /// stops the finalizer from disposing a second time.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        protected override void OnDeviceAdded(string ip, string mac, string uid, string name)
        {
            lock (_lock)
            {
                // PropertyValue true marks an added device; name and MAC are sent only for this
                // event, while the removed and updated events send only IP and UID.
                BeamOpProperty t = new BeamOpProperty
                {
                    PropertyName = MethodBase.GetCurrentMethod().Name,
                    PropertyValue = true,
                    IpAddress = ip,
                    ClientUID = uid,
                    DeviceName = name,
                    MacAddress = mac,

                };
                // Assigned inside the lock, so the event reaches subscribers while _lock is held.
                NotifyBeamOpPropertyChange = t;
            }
        }

        protected override void OnDeviceRemoved(string ip, string mac, string uid, string name)
        {
            BeamOpProperty t = new BeamOpProperty
            {
                PropertyName = MethodBase.GetCurrentMethod().Name,
                PropertyValue = true,
                IpAddress = ip,
                ClientUID = uid,

            };
            NotifyBeamOpPropertyChange = t;
        }

        protected override void OnDeviceUpdated(string ip, string mac, string uid, string name)
        {
            BeamOpProperty t = new BeamOpProperty
            {
                PropertyName = MethodBase.GetCurrentMethod().Name,
                PropertyValue = true,
                IpAddress = ip,
                ClientUID = uid,
            };
            NotifyBeamOpPropertyChange = t;
        }

        /// <summary>
        /// HostData Handling Function
        /// </summary>
        protected override void OnDeviceBookmarkChanged(string uid, bool aBookmarked)
        {
            BeamOpProperty t = new BeamOpProperty
            {
                PropertyName = MethodBase.GetCurrentMethod().Name,
                PropertyValue = aBookmarked,
                ClientUID = uid,

            };
            NotifyBeamOpPropertyChange = t;
        }

        /// <summary>
        /// HostData Handling Function
        /// </summary>
        protected override void OnDeviceMuted(string uid, uint aStreamId)
        {
            // PropertyValue is always true here and in OnDeviceUnmuted; subscribers tell muting
            // from unmuting only by PropertyName.
            BeamOpProperty t = new BeamOpProperty
            {
                PropertyName = MethodBase.GetCurrentMethod().Name,
                PropertyValue = true,
                ClientUID = uid,
                StreamID = aStreamId,
            };
            NotifyBeamOpPropertyChange = t;
        }

        /// <summary>
        /// HostData Handling Function
        /// </summary>
        protected override void OnDeviceUnmuted(string uid, uint aStreamId)
        {
            BeamOpProperty t = new BeamOpProperty
            {
                PropertyName = MethodBase.GetCurrentMethod().Name,
                PropertyValue = true,
                ClientUID = uid,
                StreamID = aStreamId,
            };
            NotifyBeamOpPropertyChange = t;
        }

        /// <summary>
        /// HostData Handling Function
        /// </summary>

        protected override void OnDeviceLocked(string uid)
        {
            BeamOpProperty t = new BeamOpProperty
            {
                PropertyName = MethodBase.GetCurrentMethod().Name,
                PropertyValue = true,
                ClientUID = uid,
            };
            NotifyBeamOpPropertyChange = t;
        }

        /// <summary>
        /// HostData Handling Function
        /// </summary>
        protected override void OnDeviceUnlocked(string uid)
        {
            BeamOpProperty t = new BeamOpProperty
            {
                PropertyName = MethodBase.GetCurrentMethod().Name,
                PropertyValue = true,
                ClientUID = uid,
            };
            NotifyBeamOpPropertyChange = t;
        }


        protected override void OnDeviceRemoteViewChanged(string uid, bool aEnabled)
        {
            BeamOpProperty t = new BeamOpProperty
            {
                PropertyName = MethodBase.GetCurrentMethod().Name,
                PropertyValue = aEnabled,
                ClientUID = uid,
            };
            NotifyBeamOpPropertyChange = t;
        }

        protected override void OnDeviceStateChanged(string uid, ManagedDeviceState aOldState,
            ManagedDeviceState aNewState)
        {
            // Both states go through unchanged, so a subscriber can react to particular
            // transitions and not just to the final state.
            BeamOpProperty t = new BeamOpProperty
            {
                PropertyName = MethodBase.GetCurrentMethod().Name,
                OldState = aOldState,
                NewState = aNewState,
                ClientUID = uid,
            };
            NotifyBeamOpPropertyChange = t;
        }

        protected override void OnDeviceStreamLayoutChanged(string uid, uint streamId, ManagedStreamLayoutPosition aPosition,
            ManagedStreamLayoutRect aRect, int aNumOfProjectings)
        {
            // The layout position and rectangle go through in their managed form;
            // OnStreamLayoutChanged, the per-stream version, converts the position first.
            BeamOpProperty t = new BeamOpProperty
            {
                PropertyName = MethodBase.GetCurrentMethod().Name,
                StreamID = streamId,
                LayoutPos = aPosition,
                LayoutRect = aRect,
                ClientUID = uid,
            };
            NotifyBeamOpPropertyChange = t;
        }

        protected override void OnDeviceUIDChanged(string olduid, string newuid)
        {
            // ClientUID holds the old UID and ReplaceString the new one, so a subscriber can find
            // its record by the old key and rename it.
            BeamOpProperty t = new BeamOpProperty
            {
                PropertyName = MethodBase.GetCurrentMethod().Name,
                
                ClientUID = olduid,
                ReplaceString = newuid,
                };

            // Subscribers are notified before IPandUIDMap is rewritten, so during the notification
            // the map still holds the old UID.
            NotifyBeamOpPropertyChange = t;

            // The field is public and writable, so it is checked for null rather than assumed to
            // be set.
            if (IPandUIDMap != null)
            {
                KeyValuePair<string, string> ipuiditem = IPandUIDMap.Where(i => i.Value == newuid).FirstOrDefault();
                // FirstOrDefault on a dictionary returns a default KeyValuePair whose Key is null
                // when nothing matches, so a null Key means there is nothing to remove.
                if (ipuiditem.Key != null)
                {
                    IPandUIDMap.Remove(ipuiditem.Key);
                }
                // The keys are copied first, because setting a value through the indexer while
                // enumerating the dictionary itself makes the enumerator throw
                // InvalidOperationException.
                List<string> ReplaceKeys = new List<string>(IPandUIDMap.Keys);
                foreach (string Key in ReplaceKeys )
                {
                    // Every IP that pointed at the old UID is moved over, not just the first one.
                    if (IPandUIDMap[Key] == olduid)
                    {
                        IPandUIDMap[Key] = newuid;
                    }
               }
            }
        }

        protected override void OnDeviceNameChanged(string uid, String oldname, String newname)
        {
            // DeviceName holds the old name and ReplaceString the new one, the same old/new
            // pairing as the UID change event.
            BeamOpProperty t = new BeamOpProperty
            {
                PropertyName = MethodBase.GetCurrentMethod().Name,
                ClientUID = uid,
                DeviceName = oldname,
                ReplaceString = newname,
                };

            NotifyBeamOpPropertyChange = t;
        }

        protected override void OnDeviceRepeated(string uid, string devuid)

        {

            // The map is created lazily on the first repeated-device event, so it is null until
            // one arrives.
            if (RepeatedDevice == null)

            {

                RepeatedDevice = new Dictionary<string, string>();

                RepeatedDevice.Add(uid, devuid);

            }

            else

            {

                string _mac;



                // Whether the UID is new or already present, the result is RepeatedDevice[uid] =
                // devuid: the last report for a UID wins, and the value read into _mac is not
                // used.
                if (RepeatedDevice.TryGetValue(uid, out _mac))

                {

                    RepeatedDevice[uid] = devuid;

                }

                else

                {

                    RepeatedDevice.Add(uid, devuid);

                }

            }



            // The map is updated before this notification, so handlers already see the new entry.
            BeamOpProperty t = new BeamOpProperty

            {

                PropertyName = MethodBase.GetCurrentMethod().Name,

                ClientUID = uid,

                ReplaceString = devuid,

            };

            NotifyBeamOpPropertyChange = t;

        }

        protected override void OnWillConnectTo(uint cid, string ip, ushort port)
        {
            // No UID exists yet at this stage; the attempt is identified by cid, IP and port.
            BeamOpProperty t = new BeamOpProperty
            {
                PropertyName = MethodBase.GetCurrentMethod().Name,
                PropertyValue = true,
                IpAddress = ip,
                Port = port,
                ClientID = cid,

            };
            NotifyBeamOpPropertyChange = t;
        }

        protected override void OnConnectionFailed(string uid, int aErrorCode)
        {
            BeamOpProperty t = new BeamOpProperty
            {
                PropertyName = MethodBase.GetCurrentMethod().Name,
                PropertyValue = true,
                ErrorCode = aErrorCode,
                ClientUID = uid,
            };
            NotifyBeamOpPropertyChange = t;
        }

        protected override void OnConnected(uint aUserClientId, string uid)
        {
            BeamOpProperty t = new BeamOpProperty
            {
                PropertyName = MethodBase.GetCurrentMethod().Name,
                PropertyValue = true,
                ClientID = aUserClientId,
                ClientUID = uid,

            };
            NotifyBeamOpPropertyChange = t;
        }

        protected override void OnWillDisconnect(uint aUserClientId, string uid)
        {
            BeamOpProperty t = new BeamOpProperty
            {
                PropertyName = MethodBase.GetCurrentMethod().Name,
                PropertyValue = true,
                ClientID = aUserClientId,
                ClientUID = uid,

            };
            NotifyBeamOpPropertyChange = t;
        }

        protected override void OnDisconnected(uint aUserClientId, string uid)
        {
            // PropertyValue false marks the disconnected state, against true for connected and
            // will-disconnect.
            BeamOpProperty t = new BeamOpProperty
            {
                PropertyName = MethodBase.GetCurrentMethod().Name,
                PropertyValue = false,
                ClientID = aUserClientId,
                ClientUID = uid,
            };
            NotifyBeamOpPropertyChange = t;
        }

        protected override void OnSetCapabilities(string uid, ManagedServerCapabilities s, string aServerCapabilitiesOpt)
        {
            BeamOpProperty t = new BeamOpProperty
            {
                PropertyName = MethodBase.GetCurrentMethod().Name,
                PropertyValue = true,
                ClientUID = uid,
                ServerCap = s,
                ServerCapOpt = aServerCapabilitiesOpt,
            };
            NotifyBeamOpPropertyChange = t;
        }

        protected override void OnSetPinCodeConfig(uint aUserClientId, ManagedPinCodeConfig aPinCodeConfig, string uid, uint aTimeout)
        {
            // The timeout goes in PropertyValueUint, beside the PIN code configuration.
            BeamOpProperty t = new BeamOpProperty
            {
                PropertyName = MethodBase.GetCurrentMethod().Name,
                PropertyValue = true,
                ClientID = aUserClientId,
                ClientUID = uid,
                PinCodeConfig = aPinCodeConfig,
                PropertyValueUint = aTimeout
            };
            NotifyBeamOpPropertyChange = t;
        }

        protected override void OnLoggedIn(uint aUserClientId)
        {
            BeamOpProperty t = new BeamOpProperty
            {
                PropertyName = MethodBase.GetCurrentMethod().Name,
                PropertyValue = true,
                ClientID = aUserClientId,
            };
            NotifyBeamOpPropertyChange = t;
        }

        protected override void OnLoggedOut(uint aUserClientId)
        {
            BeamOpProperty t = new BeamOpProperty
            {
                PropertyName = MethodBase.GetCurrentMethod().Name,
                PropertyValue = true,
                ClientID = aUserClientId,
            };
            NotifyBeamOpPropertyChange = t;
        }

        protected override void OnLoginFailed(uint aUserClientId, int aErrorCode)
        {
            BeamOpProperty t = new BeamOpProperty
            {
                PropertyName = MethodBase.GetCurrentMethod().Name,
                PropertyValue = true,
                ClientID = aUserClientId,
                ErrorCode = aErrorCode,
            };
            NotifyBeamOpPropertyChange = t;
        }

        protected override void OnRemoteViewEnabled(uint aUserClientId, bool bEnable)
        {
            BeamOpProperty t = new BeamOpProperty
            {
                PropertyName = MethodBase.GetCurrentMethod().Name,
                PropertyValue = bEnable,
                ClientID = aUserClientId,
            };
            NotifyBeamOpPropertyChange = t;
        }

        protected override void OnLocked(uint aUserClientId)
        {
            BeamOpProperty t = new BeamOpProperty
            {
                PropertyName = MethodBase.GetCurrentMethod().Name,
                PropertyValue = true,
                ClientID = aUserClientId,
            };
            NotifyBeamOpPropertyChange = t;
        }

        protected override void OnUnlocked(uint aUserClientId)
        {
            // OnLocked sends true and OnUnlocked sends false, so PropertyValue carries the lock
            // state here.
            BeamOpProperty t = new BeamOpProperty
            {
                PropertyName = MethodBase.GetCurrentMethod().Name,
                PropertyValue = false,
                ClientID = aUserClientId,
            };
            NotifyBeamOpPropertyChange = t;
        }

        protected override void OnKickOut(uint aUserClientId, int aReason)
        {
            // The reason code goes through as received; its meaning is not interpreted here.
            BeamOpProperty t = new BeamOpProperty
            {
                PropertyName = MethodBase.GetCurrentMethod().Name,
                PropertyValue = false,
                ClientID = aUserClientId,
                Reason = aReason,
            };
            NotifyBeamOpPropertyChange = t;
        }

        protected override void OnUpdateDeviceList(string connectedListJsonString, string standbyListJsonString)
        {
            // Both lists are replaced before the notification, so a handler reading Standby and
            // Connected sees the new contents; the event itself carries no list data.
            Standby = JsonConvert.DeserializeObject<Standby>(standbyListJsonString);
            Connected = JsonConvert.DeserializeObject<Connected>(connectedListJsonString);
            BeamOpProperty t = new BeamOpProperty
            {
                PropertyName = MethodBase.GetCurrentMethod().Name,
                PropertyValue = false,
            };
            NotifyBeamOpPropertyChange = t;
        }

        protected override void OnSaveBookmarkList(string bookmarkedListJsonString)
        {
            // The JSON is only passed on to subscribers in BookmarkJsonString; nothing here writes
            // it to the bookmark file.
            BeamOpProperty t = new BeamOpProperty
            {
                PropertyName = MethodBase.GetCurrentMethod().Name,
                PropertyValue = false,
                BookmarkJsonString = bookmarkedListJsonString,
            };
            NotifyBeamOpPropertyChange = t;
        }

        /// <summary>
        /// No notification is raised for this callback or for OnUnbookmark; bookmark changes reach
        /// subscribers through OnDeviceBookmarkChanged.
        /// </summary>
        protected override void OnBookmark(string aUid)
        {
        }

        protected override void OnUnbookmark(string aUid)
        {
        }

        protected override void OnStreamOpened(uint aUserClientId, uint aStreamId, ManagedStreamDirection aDir)
        {
            // Client ID and stream ID are combined into one content ID so that subscribers can key
            // streams on a single value; the other stream events build it the same way.
            ManagedContentID mid;
            mid.cid = aUserClientId;
            mid.sid = aStreamId;

            BeamOpProperty t = new BeamOpProperty
            {
                PropertyName = MethodBase.GetCurrentMethod().Name,
                PropertyValue = true,
                ClientID = aUserClientId,
                ContentID = mid,
                StreamDir = aDir
            };
            // The direction lets subscribers tell a stream that is being sent from one that is
            // being received.
            NotifyBeamOpPropertyChange = t;
        }

        protected override void OnStreamStarted(uint aUserClientId, uint aStreamId)
        {
            ManagedContentID mid;
            mid.cid = aUserClientId;
            mid.sid = aStreamId;

            BeamOpProperty t = new BeamOpProperty
            {
                PropertyName = MethodBase.GetCurrentMethod().Name,
                PropertyValue = true,
                ClientID = aUserClientId,
                ContentID = mid,

            };
            NotifyBeamOpPropertyChange = t;
        }

        protected override void OnStreamStopped(uint aUserClientId, uint aStreamId)
        {
            ManagedContentID mid;
            mid.cid = aUserClientId;
            mid.sid = aStreamId;

            BeamOpProperty t = new BeamOpProperty
            {
                PropertyName = MethodBase.GetCurrentMethod().Name,
                PropertyValue = true,
                ClientID = aUserClientId,
                ContentID = mid,
            };
            NotifyBeamOpPropertyChange = t;
        }

        protected override void OnStreamPaused(uint aUserClientId, uint aStreamId)
        {
            ManagedContentID mid;
            mid.cid = aUserClientId;
            mid.sid = aStreamId;

            BeamOpProperty t = new BeamOpProperty
            {
                PropertyName = MethodBase.GetCurrentMethod().Name,
                PropertyValue = true,
                ClientID = aUserClientId,
                ContentID = mid,
            };
            NotifyBeamOpPropertyChange = t;
        }

        protected override void OnStreamResumed(uint aUserClientId, uint aStreamId)
        {
            ManagedContentID mid;
            mid.cid = aUserClientId;
            mid.sid = aStreamId;

            BeamOpProperty t = new BeamOpProperty
            {
                PropertyName = MethodBase.GetCurrentMethod().Name,
                PropertyValue = true,
                ClientID = aUserClientId,
                ContentID = mid,
            };
            NotifyBeamOpPropertyChange = t;
        }

        protected override void OnStreamMuted(uint aUserClientId, uint aStreamId)
        {
            ManagedContentID mid;
            mid.cid = aUserClientId;
            mid.sid = aStreamId;

            BeamOpProperty t = new BeamOpProperty
            {
                PropertyName = MethodBase.GetCurrentMethod().Name,
                PropertyValue = true,
                ClientID = aUserClientId,
                ContentID = mid,
            };
            NotifyBeamOpPropertyChange = t;
        }

        protected override void OnStreamUnmuted(uint aUserClientId, uint aStreamId)
        {
            ManagedContentID mid;
            mid.cid = aUserClientId;
            mid.sid = aStreamId;

            BeamOpProperty t = new BeamOpProperty
            {
                PropertyName = MethodBase.GetCurrentMethod().Name,
                PropertyValue = true,
                ClientID = aUserClientId,
                ContentID = mid,

            };
            NotifyBeamOpPropertyChange = t;
        }

        protected override void OnStreamLayoutChanged(uint aUserClientId, uint aStreamId, ManagedStreamLayoutPosition aPosition,
            ManagedStreamLayoutRect aRect, uint aNumOfProjectings)
        {
            ManagedContentID mid;
            mid.cid = aUserClientId;
            mid.sid = aStreamId;

            // The position goes through its byte value into ManagedPresentationPositon, so the two
            // enums are matched by number, not by name, and the projecting count goes in
            // ReturnNumofView.
            BeamOpProperty t = new BeamOpProperty
            {
                PropertyName = MethodBase.GetCurrentMethod().Name,
                ContentID = mid,
                ReturnPosition = (ManagedPresentationPositon)(byte)aPosition,
                LayoutRect = aRect,
                ReturnNumofView = aNumOfProjectings

            };
            NotifyBeamOpPropertyChange = t;


        }

        protected override void OnUpdateServerInformations(uint aUserClientId, string hostname, string mac, string model,
            string vendor)
        {
            // ClientUID is set to the MAC address, so subscribers match this server information to
            // devices by MAC.
            BeamOpProperty t = new BeamOpProperty
            {
                PropertyName = MethodBase.GetCurrentMethod().Name,
                ClientID = aUserClientId,

                DeviceName = hostname,
                MacAddress = mac,
                ModelName = model,
                Vendor = vendor,
                ClientUID = mac,
            };
            NotifyBeamOpPropertyChange = t;
        }

        protected override void OnStreamClosed(uint aUserClientId, uint aStreamId)
        {
            ManagedContentID mid;
            mid.cid = aUserClientId;
            mid.sid = aStreamId;


            BeamOpProperty t = new BeamOpProperty
            {
                PropertyName = MethodBase.GetCurrentMethod().Name,
                ClientID = aUserClientId,
                ContentID = mid,

            };
            NotifyBeamOpPropertyChange = t;
        }

        protected override void OnReceivedRemoteViewBuffer(uint aUserClientId, uint aStreamId, byte[] pDst)
        {
            // A null buffer is dropped with no notification at all.
            if (pDst != null)
            {
                BeamOpProperty t = new BeamOpProperty
                {
                    ClientID = aUserClientId,
                    StreamID = aStreamId,
                    PropertyName = MethodBase.GetCurrentMethod().Name,
                    PropertyValue = false,

                    RvBuffer = pDst.ToArray(),
                };
                NotifyBeamOpPropertyChange = t;

            }
        }

        protected override void OnReceivedRemoteViewBufferPtr(uint aUserClientId, uint aStreamId, IntPtr pDst, int aDataSize)
        {
            // Only the native pointer and its byte count are passed on, with no copy, so handlers
            // read DataSize bytes straight from memory the caller owns.
            BeamOpProperty t = new BeamOpProperty
            {
                ClientID = aUserClientId,
                StreamID = aStreamId,
                PropertyName = MethodBase.GetCurrentMethod().Name,
                PropertyValue = false,
                RvBufferPtr = pDst,
                DataSize = aDataSize,

            };
            NotifyBeamOpPropertyChange = t;

        }

        protected override void OnClientError(string aUid, int aErrorCode)
        {
            BeamOpProperty t = new BeamOpProperty
            {
                PropertyName = MethodBase.GetCurrentMethod().Name,
                PropertyValue = false,
                ClientUID = aUid,
                ErrorCode = aErrorCode,
            };
            NotifyBeamOpPropertyChange = t;
        }

        /// <summary>
        /// The three source error events differ only in PropertyName; each carries client, stream
        /// and error code.
        /// </summary>
        protected override void OnSourceError(uint aUserClientId, uint aStreamId, int aErrorCode)
        {
            BeamOpProperty t = new BeamOpProperty
            {
                PropertyName = MethodBase.GetCurrentMethod().Name,
                PropertyValue = false,
                ClientID = aUserClientId,
                StreamID = aStreamId,
                ErrorCode = aErrorCode,
            };
            NotifyBeamOpPropertyChange = t;
        }

        protected override void OnSourcePlayError(uint aUserClientId, uint aStreamId, int aErrorCode)
        {
            BeamOpProperty t = new BeamOpProperty
            {
                PropertyName = MethodBase.GetCurrentMethod().Name,
                PropertyValue = false,
                ClientID = aUserClientId,
                StreamID = aStreamId,
                ErrorCode = aErrorCode,
            };
            NotifyBeamOpPropertyChange = t;
        }

        protected override void OnSourceStopError(uint aUserClientId, uint aStreamId, int aErrorCode)
        {
            BeamOpProperty t = new BeamOpProperty
            {
                PropertyName = MethodBase.GetCurrentMethod().Name,
                PropertyValue = false,
                ClientID = aUserClientId,
                StreamID = aStreamId,
                ErrorCode = aErrorCode,
            };
            NotifyBeamOpPropertyChange = t;
        }

        protected override void OnStartStreamFailed(uint aUserClientId, uint aStreamId, int aErrorCode)
        {
            ManagedContentID mid;
            mid.cid = aUserClientId;
            mid.sid = aStreamId;

            // Unlike the source error events, this one carries a ContentID, like the other stream
            // lifecycle events.
            BeamOpProperty t = new BeamOpProperty
            {
                PropertyName = MethodBase.GetCurrentMethod().Name,
                PropertyValue = false,
                ClientID = aUserClientId,
                ContentID = mid,
                ErrorCode = aErrorCode,
            };
            NotifyBeamOpPropertyChange = t;
        }

        /// <summary>
        /// Raises PropertyChanged only when the value changes or bForce is set; the
        /// non-short-circuit | means the equality check always runs, and bForce raises even for an
        /// equal value.
        /// </summary>
        private void SetProperty<T>(ref T field, T value, string name, bool bForce = false)
        {
            if (!EqualityComparer<T>.Default.Equals(field, value) | bForce)
            {
                field = value;
                // The handler is copied to a local first so that a subscriber removing itself
                // between the check and the call cannot cause a null invocation.
                var ev = PropertyChanged;
                if (ev != null)
                {
                    ev(this, new PropertyChangedEventArgs(name));
                }
            }
        }
        /// <summary>
        /// No equality check: the field is overwritten and the event raised on every call, which is
        /// what NotifyBeamOpPropertyChange relies on to report repeated, identical events.
        /// </summary>
        private void RaiseHandler<T>(ref T field, T value, string propertyname)
        {
            field = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyname));
        }

        protected override void onModeratorEnabled(uint aUserClientId, bool aEnabled)
        {
            // PropertyValue carries the enabled state, so one event name covers turning the mode
            // on and off; onModeratorStrictEnabled follows the same shape.
            BeamOpProperty t = new BeamOpProperty
            {
                PropertyName = MethodBase.GetCurrentMethod().Name,
                PropertyValue = aEnabled,
                ClientID = aUserClientId,
            };

            NotifyBeamOpPropertyChange = t;
        }

        protected override void onModeratorStrictEnabled(uint aUserClientId, bool aEnabled)
        {
            BeamOpProperty t = new BeamOpProperty
            {
                PropertyName = MethodBase.GetCurrentMethod().Name,
                PropertyValue = aEnabled,
                ClientID = aUserClientId,
            };

            NotifyBeamOpPropertyChange = t;
        }

        /// <summary>
        /// Backing field for NotifyBeamOpPropertyChange; it holds only the most recent event, and
        /// each assignment overwrites the one before.
        /// </summary>
        BeamOpProperty notifyBeamOpPropertyChange;
        /// <summary>
        /// Static and shared by the NotifyBeamOpPropertyChange setter, OnDeviceAdded and
        /// onVCStatusChange.
        /// </summary>
        readonly static object _lock = new object();

        protected override void onVCStatusChange(uint aUserClientId , uint Status)
        {
            lock (_lock)
            {

                // Frame 0 is this method, so PropertyName gets the same callback name that
                // MethodBase.GetCurrentMethod gives in the other handlers.
                StackTrace st = new StackTrace();
                StackFrame sf = st.GetFrame(0);

                MethodBase mb = sf.GetMethod();
                // The status value goes in PropertyValueUint; the boolean PropertyValue is left
                // unset.
                BeamOpProperty t = new BeamOpProperty
                {
                    PropertyName = mb.Name,
                    PropertyValueUint = Status,
                    ClientID = aUserClientId,

                };
                NotifyBeamOpPropertyChange = t;
            }
        }
        #endregion


        /// <summary>
        /// Contract resolver that leaves named properties out of serialized JSON while keeping
        /// every other property the default resolver produces.
        /// </summary>
        public class IgnorePropertiesResolver : DefaultContractResolver
        {
            private readonly HashSet<string> ignoreProps;
            public IgnorePropertiesResolver(IEnumerable<string> propNamesToIgnore)
            {
                // A HashSet with the default comparer, so lookups are exact and case-sensitive,
                // and duplicate names in the input collapse into one.
                this.ignoreProps = new HashSet<string>(propNamesToIgnore);
            }

            protected override JsonProperty CreateProperty(MemberInfo member, MemberSerialization memberSerialization)
            {
                JsonProperty property = base.CreateProperty(member, memberSerialization);
                // PropertyName here is the JSON name, after any renaming attributes, so the ignore
                // list must use the names as they appear in the file.
                if (this.ignoreProps.Contains(property.PropertyName))
                {
                    // ShouldSerialize affects only writing, so files that still contain these
                    // fields are read normally and the values are filled in on load.
                    property.ShouldSerialize = _ => false;
                }

                return property;
            }
        }
    }
}
