/*
 * Stands in for the native BeamOp library and the presentation receivers it talks to, which cannot be had here:
 * the rest of the partial class BeamOpClientWrapper. It plays receivers on this machine well enough for the app's
 * jobs: each Managed* call changes the receiver's state at once and queues the callbacks that the receiver's
 * answer brings. One background thread runs them in order, each no sooner than Latency milliseconds after the
 * call that queued it, so they come after that call has returned; OnConnected comes Handshake milliseconds after
 * ManagedConnect, once the app has shown the receiver as connecting (it checks that state).
 *
 * Settings, as environment variables:
 *   BEAMOP_STANDIN_RECEIVERS  the receivers that discovery finds: "name=address" pairs separated by ';'
 *                             (IPv4 addresses of this machine, such as its loopback ones)
 *   BEAMOP_STANDIN_CODE       the login code every receiver shows on its screen (4 digits); when unset, each
 *                             connection draws one at random and writes it to the log
 *   BEAMOP_STANDIN_TIMEOUT    how long a receiver waits for the login code, in milliseconds (default 60000)
 *   BEAMOP_STANDIN_SENDERS    how many other senders project on each receiver (default 0); full screen and auto layout
 *                             are offered only while more than one does
 *   BEAMOP_STANDIN_KICK       when set, the receiver kicks the sender out this many milliseconds after its login
 *   BEAMOP_STANDIN_EVENTS     what the receiver's own user does during a session: "milliseconds action" entries,
 *                             separated by ';', each that long after the login. Actions: moderator (moderator mode),
 *                             strict (strict moderator mode), lock and unlock (of the sender's stream), remoteviewoff,
 *                             rename NAME (the receiver takes that name), lost (the receiver drops off the network)
 * The log is BeamOp.log in the folder that ManagedSetLogPath names.
 * A receiver's MAC is made from its address (02:00 and the address bytes); its UID is that MAC, except for one
 * added by address, whose UID is the address until it is connected to.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace BeamOp
{
    public abstract partial class BeamOpClientWrapper
    {
        private class Receiver
        {
            public string Name, IP, MAC, UID, Code;
            public bool Manual, Bookmarked, LoggedIn;
            /// <summary>
            /// The session's client id; 0 while no one is connected.
            /// </summary>
            public uint Cid, NextSid;
            /// <summary>
            /// Counts the receiver's requests for the login code, so that a timeout ends only the last one.
            /// </summary>
            public int Asks;
            public List<Stream> Streams = new List<Stream>();
        }

        private class Stream
        {
            public uint Sid;
            public ManagedStreamDirection Dir;
            public bool Started, Paused, Muted;
            public ManagedStreamLayoutPosition Position;
        }

        private const int Latency = 100;
        private const int Handshake = 500;
        private const ushort Port = 8121;
        private static readonly ManagedStreamLayoutRect Screen = new ManagedStreamLayoutRect { width = 1920, height = 1080 };

        private readonly object gate = new object();
        private readonly BlockingCollection<Action> answers = new BlockingCollection<Action>();
        private readonly List<Receiver> receivers = new List<Receiver>();
        private readonly Random random = new Random();
        /// <summary>
        /// The receivers' screen as remote view sends it: RGB24, top-down.
        /// </summary>
        private readonly byte[] screen = new byte[Screen.width * Screen.height * 3];
        private bool network = true;
        private uint lastCid;
        private string logPath;

        public BeamOpClientWrapper()
        {
            new Thread(() =>
            {
                foreach (Action answer in answers.GetConsumingEnumerable())
                    answer();
            }) { IsBackground = true, Name = "BeamOp callbacks" }.Start();
        }

        private void m_Finalize()
        {
            lock (gate)
                answers.CompleteAdding();
        }

        #region Callback queue
        private void Post(Action answer, int delay = Latency)
        {
            int due = Environment.TickCount + delay;
            lock (gate)
            {
                if (!answers.IsAddingCompleted)
                    answers.Add(() => { Thread.Sleep(Math.Max(0, due - Environment.TickCount)); answer(); });
            }
        }

        private static void Later(int milliseconds, Action action)
        {
            Task.Delay(milliseconds).ContinueWith(t => action());
        }

        /// <summary>
        /// The device list as it is when the answer is sent, for OnUpdateDeviceList: logged-in receivers are connected,
        /// the others on standby.
        /// </summary>
        private Action List()
        {
            return () =>
            {
                string connected, standby;
                lock (gate)
                {
                    connected = JsonConvert.SerializeObject(new { ConnectedList = receivers.Where(r => r.LoggedIn).Select(Info) });
                    standby = JsonConvert.SerializeObject(new { StandbyList = receivers.Where(r => !r.LoggedIn).Select(Info) });
                }
                OnUpdateDeviceList(connected, standby);
            };
        }

        private static object Info(Receiver r)
        {
            Stream s = r.Streams.Find(x => x.Dir == ManagedStreamDirection.eDirection_Out);
            bool on = s != null && s.Started;
            ManagedDeviceState state = r.Cid == 0 ? ManagedDeviceState.eDeviceStateStandby
                : !r.LoggedIn ? ManagedDeviceState.eDeviceStateConnecting
                : !on ? ManagedDeviceState.eDeviceStateConnected
                : s.Paused ? ManagedDeviceState.eDeviceStatePaused : ManagedDeviceState.eDeviceStateProjecting;
            return new
            {
                r.Name, r.IP, PORT = Port, r.MAC, r.UID, MANUAL = r.Manual, BOOKMARKED = r.Bookmarked,
                MUTED = s != null && s.Muted, LOCKED = false, STATE = (byte)state,
                STREAM_LAYOUT_POSITION = on ? (int)s.Position : 0, NUM_OF_PROJECTINGS = on ? (int)Projectings : 0
            };
        }
        #endregion

        #region Settings and log
        private static string Setting(string name)
        {
            return Environment.GetEnvironmentVariable("BEAMOP_STANDIN_" + name);
        }

        /// <summary>
        /// How many senders a receiver shows while this one projects: this one and the others it has.
        /// </summary>
        private static uint Projectings => 1 + uint.Parse(Setting("SENDERS") ?? "0");

        private static IEnumerable<string[]> Configured()
        {
            return (Setting("RECEIVERS") ?? "").Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries).Select(x => x.Split(new[] { '=' }, 2));
        }

        private static string Mac(string ip)
        {
            return "02:00:" + string.Join(":", IPAddress.Parse(ip).GetAddressBytes().Select(b => b.ToString("X2")));
        }

        private void Log(string line)
        {
            lock (gate)
            {
                if (logPath != null)
                    File.AppendAllText(Path.Combine(logPath, "BeamOp.log"), DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff ") + line + Environment.NewLine);
            }
        }

        public void ManagedSetLogPath(string path)
        {
            logPath = path;
        }

        public void ManagedLog(int level, string message)
        {
            Log((ManagedLoggerLevel)level + " " + message);
        }

        public void ManagedLog(BeamOpNetManaged.BeamLogLevel level, string message)
        {
            ManagedLog((int)level, message);
        }

        public void ManagedLogOp(int op)
        {
            Log("OP " + (ManagedLoggerOp)op);
        }
        #endregion

        #region Receivers
        public void ManagedInitDeviceManager(string version, bool debug, bool multicastOnly, bool broadcastOnly, bool dump)
        {
            Discover();
        }

        public void ManagedSetNetworkAvailable(bool available)
        {
            network = available;
            if (available)
                Discover();
        }

        /// <summary>
        /// The configured receivers answer discovery while the network is available.
        /// </summary>
        private void Discover()
        {
            lock (gate)
            {
                if (!network)
                    return;
                foreach (string[] pair in Configured())
                {
                    if (!receivers.Exists(x => x.MAC == Mac(pair[1])))
                        receivers.Add(new Receiver { Name = pair[0], IP = pair[1], MAC = Mac(pair[1]), UID = Mac(pair[1]) });
                }
                Post(List());
            }
        }

        public void ManagedAddManualDevice(string ip)
        {
            lock (gate)
            {
                if (!receivers.Exists(x => x.IP == ip))
                    receivers.Add(new Receiver { Name = Configured().FirstOrDefault(x => x[1] == ip)?[0] ?? ip, IP = ip, MAC = Mac(ip), UID = ip, Manual = true });
                Post(List());
            }
        }

        public void ManagedRemoveDevice(string name, string ip, string mac, string uid)
        {
            lock (gate)
            {
                receivers.RemoveAll(x => x.UID == uid);
                Post(List());
            }
        }

        public void ManagedloadBookmarkList(string json)
        {
            lock (gate)
            {
                foreach (JToken d in JObject.Parse(json)["FavoriteList"])
                {
                    Receiver r = receivers.Find(x => x.MAC == (string)d["MAC"]);
                    if (r == null)
                        receivers.Add(r = new Receiver { Name = (string)d["Name"], IP = (string)d["IP"], MAC = (string)d["MAC"], UID = (string)d["MAC"] });
                    r.Bookmarked = true;
                }
                Post(List());
            }
        }

        public void ManagedBookmark(string uid)
        {
            Bookmark(uid, true);
        }

        public void ManagedUnBookmark(string uid)
        {
            Bookmark(uid, false);
        }

        private void Bookmark(string uid, bool bookmarked)
        {
            lock (gate)
            {
                foreach (Receiver r in receivers.Where(x => x.UID == uid))
                    r.Bookmarked = bookmarked;
                Post(List());
            }
        }
        #endregion

        #region Session
        public int ManagedConnect(string ip, ushort port, string hostname, string uid, string opt)
        {
            lock (gate)
            {
                Receiver r = receivers.Find(x => x.UID == uid) ?? receivers.Find(x => x.IP == ip);
                if (r == null)
                {
                    Post(() => OnConnectionFailed(uid, (int)ManagedErrorCode.eErrorCodeNotExist));
                    return 0;
                }
                if (r.Cid != 0)
                    return -1;

                uint cid = r.Cid = ++lastCid;
                string id = r.UID;
                r.NextSid = 1;
                r.Code = Setting("CODE") ?? random.Next(10000).ToString("D4");
                Log(string.Format("{0} ({1}) shows login code {2}", r.Name, r.IP, r.Code));
                Post(List());
                Post(() => OnWillConnectTo(cid, ip, port));
                Post(() => OnConnected(cid, id), Handshake);
                // Remote view, and a conferencing trial that has ended.
                ManagedServerCapabilities caps = new ManagedServerCapabilities { features = (ulong)ManagedServerCapabilitiesFeatures.SERVER_CAPABILITIES_FEATURES_REMOTE_VIEW, width = (uint)Screen.width, height = (uint)Screen.height };
                Post(() => OnSetCapabilities(id, caps, "{\"APP_VC_END\":\"2020-01-01\"}"));
                if (r.UID != r.MAC)
                {
                    // A receiver added by address is known by its MAC once it says so; the list follows.
                    Post(() => { lock (gate) r.UID = r.MAC; OnDeviceUIDChanged(id, r.MAC); });
                    Post(List());
                }
                Ask(r);
                return 0;
            }
        }

        /// <summary>
        /// The receiver asks for the code on its screen; when none comes within its timeout, it gives up.
        /// </summary>
        private void Ask(Receiver r)
        {
            uint cid = r.Cid, timeout = uint.Parse(Setting("TIMEOUT") ?? "60000");
            string uid = r.UID;
            int asks = ++r.Asks;
            Post(() => OnSetPinCodeConfig(cid, new ManagedPinCodeConfig { pinCodeType = ManagedPinCodeType.ePinCodeTypeNumeric, pinCodeLen = 4 }, uid, timeout));
            Later((int)timeout, () =>
            {
                lock (gate)
                {
                    if (r.Cid != cid || r.LoggedIn || r.Asks != asks)
                        return;
                    Post(() => OnLoginFailed(cid, (int)ManagedErrorCode.eErrorCodeTimeout));
                    Drop(r);
                }
            });
        }

        public void ManagedLogIn(string uid, string hostname, string code, ushort len)
        {
            lock (gate)
            {
                Receiver r = receivers.Find(x => x.UID == uid && x.Cid != 0 && !x.LoggedIn);
                if (r == null)
                    return;
                uint cid = r.Cid;
                if (code != r.Code)
                {
                    Post(() => OnLoginFailed(cid, (int)ManagedErrorCode.eErrorCodeInvalid));
                    Ask(r);
                    return;
                }
                r.LoggedIn = true;
                Post(() => OnLoggedIn(cid));
                if (Setting("KICK") != null)
                {
                    // The receiver's own user sends this sender away; the app then disconnects.
                    Later(int.Parse(Setting("KICK")), () => Post(() => OnKickOut(cid, (int)ManagedReasons.eReasonKickOut)));
                }
                foreach (string[] e in (Setting("EVENTS") ?? "").Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries).Select(x => x.Split(new[] { ' ' }, 3)))
                    Later(int.Parse(e[0]), () => Post(() => Act(r, cid, e[1], e.Length > 2 ? e[2] : null)));
                Post(List());
                Post(() => OnRemoteViewEnabled(cid, true));
                Post(() => onModeratorEnabled(cid, false));
                Post(() => onModeratorStrictEnabled(cid, false));
                // 5: the conferencing trial has expired.
                Post(() => onVCStatusChange(cid, 5));
            }
        }

        /// <summary>
        /// Plays one of the receiver user's actions that BEAMOP_STANDIN_EVENTS lists, while the session lasts.
        /// </summary>
        private void Act(Receiver r, uint cid, string action, string name)
        {
            string uid, old;
            lock (gate)
            {
                if (r.Cid != cid)
                    return;
                uid = r.UID;
                old = r.Name;
                if (action == "rename")
                    r.Name = name;
            }
            switch (action)
            {
                case "moderator":
                    onModeratorEnabled(cid, true);
                    break;
                case "strict":
                    onModeratorEnabled(cid, true);
                    onModeratorStrictEnabled(cid, true);
                    break;
                case "lock":
                    OnLocked(cid);
                    break;
                case "unlock":
                    OnUnlocked(cid);
                    break;
                case "remoteviewoff":
                    OnRemoteViewEnabled(cid, false);
                    break;
                case "rename":
                    OnDeviceNameChanged(uid, old, name);
                    List()();
                    break;
                case "lost":
                    OnClientError(uid, (int)ManagedErrorCode.eErrorCodeIO);
                    break;
            }
        }

        public int ManagedDisconnect(string uid, uint clientId)
        {
            lock (gate)
            {
                Receiver r = receivers.Find(x => x.Cid != 0 && (x.Cid == clientId || x.UID == uid));
                if (r == null)
                    return -1;
                uint cid = r.Cid;
                string id = r.UID;
                Post(() => OnWillDisconnect(cid, id));
                Drop(r);
                return 0;
            }
        }

        public int ManagedDisconnect(ulong clientId)
        {
            return ManagedDisconnect(null, (uint)clientId);
        }

        /// <summary>
        /// Ends the session: its streams stop and close, and the receiver is back on standby.
        /// </summary>
        private void Drop(Receiver r)
        {
            uint cid = r.Cid;
            string uid = r.UID;
            foreach (Stream s in r.Streams)
            {
                uint sid = s.Sid;
                if (s.Started)
                    Post(() => OnStreamStopped(cid, sid));
                Post(() => OnStreamClosed(cid, sid));
            }
            r.Streams.Clear();
            r.Cid = 0;
            r.LoggedIn = false;
            Post(() => OnDisconnected(cid, uid));
            Post(List());
        }
        #endregion

        #region Streams
        public int ManagedCreateStream(uint clientId, string name, ManagedStreamDirection dir, IntPtr hwnd, int? width, int? height)
        {
            lock (gate)
            {
                Receiver r = receivers.Find(x => x.Cid == clientId && x.LoggedIn);
                if (r == null)
                    return (int)ManagedResults.eResult_ClientNotExist;
                Stream s = new Stream { Sid = r.NextSid++, Dir = dir };
                r.Streams.Add(s);
                Post(() => OnStreamOpened(clientId, s.Sid, dir));
                return 0;
            }
        }

        /// <summary>
        /// Finds the stream that id names, lets change answer for it, then sends the device list.
        /// </summary>
        private int Change(ManagedContentID id, Action<Receiver, Stream> change)
        {
            lock (gate)
            {
                Receiver r = receivers.Find(x => x.LoggedIn && x.Cid == id.cid);
                Stream s = r?.Streams.Find(x => x.Sid == id.sid);
                if (s == null)
                    return (int)ManagedResults.eResult_StreamNotExist;
                change(r, s);
                Post(List());
                return 0;
            }
        }

        private void Layout(ManagedContentID id, Stream s, ManagedStreamLayoutPosition position)
        {
            s.Position = position;
            Post(() => OnStreamLayoutChanged(id.cid, id.sid, position, Screen, Projectings));
        }

        public int ManagedStartStream(int op, ManagedContentID id)
        {
            return Change(id, (r, s) =>
            {
                s.Started = true;
                s.Paused = false;
                Post(() => OnStreamStarted(id.cid, id.sid));
                if (s.Dir == ManagedStreamDirection.eDirection_In)
                    Post(() => Frames(r, s));
                else
                    Layout(id, s, ManagedStreamLayoutPosition.eStreamLayoutPositionAuto);
            });
        }

        /// <summary>
        /// Sends the receiver's screen a few times a second while the incoming stream runs.
        /// </summary>
        private unsafe void Frames(Receiver r, Stream s)
        {
            uint cid;
            lock (gate)
            {
                if (!s.Started || !r.Streams.Contains(s))
                    return;
                cid = r.Cid;
            }
            fixed (byte* frame = screen)
                callonReceivedRemoteViewBuffer(cid, s.Sid, frame, (uint)screen.Length);
            Later(200, () => Post(() => Frames(r, s)));
        }

        public int ManagedPauseStream(ManagedContentID id)
        {
            return Change(id, (r, s) => { s.Paused = true; Post(() => OnStreamPaused(id.cid, id.sid)); });
        }

        public int ManagedResumeStream(ManagedContentID id, int? position)
        {
            return Change(id, (r, s) =>
            {
                s.Paused = false;
                Post(() => OnStreamResumed(id.cid, id.sid));
                if (position != null)
                    Layout(id, s, (ManagedStreamLayoutPosition)position);
            });
        }

        public int ManagedStopStream(ManagedContentID id)
        {
            return Change(id, (r, s) => { s.Started = s.Paused = false; Post(() => OnStreamStopped(id.cid, id.sid)); });
        }

        public int ManagedMuteStream(ManagedContentID id)
        {
            return Change(id, (r, s) => { s.Muted = true; Post(() => OnStreamMuted(id.cid, id.sid)); });
        }

        public int ManagedUnmuteStream(ManagedContentID id)
        {
            return Change(id, (r, s) => { s.Muted = false; Post(() => OnStreamUnmuted(id.cid, id.sid)); });
        }

        public int ManagedSetStreamFullScreen(uint cid, uint sid)
        {
            ManagedContentID id = new ManagedContentID { cid = cid, sid = sid };
            return Change(id, (r, s) => Layout(id, s, ManagedStreamLayoutPosition.eStreamLayoutPositionFullScreen));
        }

        public int ManagedSetStreamAutoLayout(uint cid, uint sid)
        {
            ManagedContentID id = new ManagedContentID { cid = cid, sid = sid };
            return Change(id, (r, s) => Layout(id, s, ManagedStreamLayoutPosition.eStreamLayoutPositionAuto));
        }

        public int ManagedCloseStream(ManagedContentID id)
        {
            return Change(id, (r, s) => { r.Streams.Remove(s); Post(() => OnStreamClosed(id.cid, id.sid)); });
        }

        public int ManagedReleaseStream(ManagedContentID id)
        {
            return ManagedCloseStream(id);
        }

        public void ManagedStartVCStream(ManagedContentID id)
        {
            Post(() => onVCStatusChange(id.cid, 3));
        }

        public void ManagedStopVCStream(ManagedContentID id)
        {
            Post(() => onVCStatusChange(id.cid, 4));
        }
        #endregion

        #region Source engine
        // No screen is captured or encoded here: the source engine's calls succeed and are logged.
        public int ManagedOpenSource()
        {
            Log("OpenSource");
            return 0;
        }

        public int ManagedCloseSource()
        {
            Log("CloseSource");
            return 0;
        }

        public void ManagedMutePCVolume()
        {
            Log("MutePCVolume");
        }

        public void ManagedSetMaxNumOfSource(int count)
        {
            Log("SetMaxNumOfSource " + count);
        }

        public void ManagedSetVideoQuality(int quality)
        {
            Log("SetVideoQuality " + quality);
        }

        public int ManagedRequestSourceEngineMetaData(IntPtr hwnd)
        {
            Log("RequestSourceEngineMetaData " + hwnd);
            return 0;
        }

        public int ManagedPlaySource(uint sid)
        {
            Log("PlaySource " + sid);
            return 0;
        }

        public int ManagedStopSource(uint sid)
        {
            Log("StopSource " + sid);
            return 0;
        }

        public void ManagedPauseSource(uint sid)
        {
            Log("PauseSource " + sid);
        }

        public void ManagedResumeSource(uint sid)
        {
            Log("ResumeSource " + sid);
        }

        public int ManagedChangeTargetWindow(IntPtr hwnd, uint sid)
        {
            Log("ChangeTargetWindow " + hwnd + " " + sid);
            return 0;
        }

        public void ManagedReleaseClientResource(ulong clientId)
        {
            Log("ReleaseClientResource " + clientId);
        }

        public void ManagedCloseVCDevice()
        {
            Log("CloseVCDevice");
        }

        /// <summary>
        /// The vendor's signature cannot be verified here, so none is accepted.
        /// </summary>
        public bool ManagedVerifySignature(IntPtr data, int dataLen, IntPtr signature, int signatureLen)
        {
            return false;
        }
        #endregion

        #region Windows
        private delegate bool EnumWindowsProc(IntPtr hwnd, IntPtr param);

        private struct RECT
        {
            public int Left, Top, Right, Bottom;
        }

        [DllImport("user32.dll")]
        private static extern bool EnumWindows(EnumWindowsProc callback, IntPtr param);

        [DllImport("user32.dll")]
        private static extern bool IsWindowVisible(IntPtr hwnd);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern int GetWindowText(IntPtr hwnd, System.Text.StringBuilder text, int count);

        [DllImport("user32.dll")]
        private static extern bool GetWindowRect(IntPtr hwnd, out RECT rect);

        private static bool HasDesktop => Environment.OSVersion.Platform == PlatformID.Win32NT;

        /// <summary>
        /// This desktop's visible top-level windows that have a title; none where there is no desktop.
        /// </summary>
        private static List<IntPtr> Windows()
        {
            List<IntPtr> windows = new List<IntPtr>();
            if (HasDesktop)
                EnumWindows((hwnd, param) => { if (IsWindowVisible(hwnd) && GetWindowText(hwnd, new System.Text.StringBuilder(2), 2) > 0) windows.Add(hwnd); return true; }, IntPtr.Zero);
            return windows;
        }

        public int ManagedGetWindowListLength()
        {
            return Windows().Count;
        }

        public void ManagedGetWindowList(IntPtr[] list)
        {
            List<IntPtr> windows = Windows();
            windows.CopyTo(0, list, 0, Math.Min(windows.Count, list.Length));
        }

        public bool ManagedGetCaptureWindowProperty(IntPtr hwnd, WindowCaptureProperty property, WindowCaptureProperty capture)
        {
            RECT rect;
            if (!HasDesktop || !GetWindowRect(hwnd, out rect))
                return false;
            property.hwnd = hwnd;
            property.widthInPixels = rect.Right - rect.Left;
            property.heightInPixels = rect.Bottom - rect.Top;
            return true;
        }
        #endregion
    }
}
