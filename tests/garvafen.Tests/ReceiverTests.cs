/*
 * The jobs that talk to a receiver, through MyBeamOpClient.Instance as the app calls it and read
 * from what its PropertyChanged publishes; the receivers are the BeamOp stand-in's, named by its
 * settings on this machine's loopback addresses.
 */
using System;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Linq;
using BeamOp;
using garvafen.Model;
using Xunit;

namespace garvafen.Tests
{
    public class ReceiverTests : IDisposable
    {
        /// <summary>
        /// The same code is set for the receiver in BEAMOP_STANDIN_CODE and sent by ManagedLogIn,
        /// with its length of 4 cast to ushort.
        /// </summary>
        private const string Code = "4711";
        /// <summary>
        /// Every test instance subscribes to this one shared client, so Dispose must unsubscribe or
        /// earlier instances keep collecting.
        /// </summary>
        private readonly MyBeamOpClient client = MyBeamOpClient.Instance;
        /// <summary>
        /// TryTake with a timeout blocks until the handler adds an item, which lets Next wait for
        /// callbacks.
        /// </summary>
        private readonly BlockingCollection<BeamOpProperty> published = new BlockingCollection<BeamOpProperty>();
        /// <summary>
        /// Taken from OnWillConnectTo and passed to ManagedDisconnect.
        /// </summary>
        private uint cid;
        /// <summary>
        /// Taken from the discovered list entry, or from OnDeviceUIDChanged once a MAC replaces an
        /// address.
        /// </summary>
        private string uid;
        private string ip;

        public ReceiverTests()
        {
            // The handler is attached before any call, so no callback raised by a test is missed.
            client.PropertyChanged += OnPropertyChanged;
        }

        public void Dispose()
        {
            client.PropertyChanged -= OnPropertyChanged;
            // These are cleared so a timeout, extra senders, kick or event script set by one test
            // does not reach the next receiver.
            Environment.SetEnvironmentVariable("BEAMOP_STANDIN_TIMEOUT", null);
            Environment.SetEnvironmentVariable("BEAMOP_STANDIN_SENDERS", null);
            Environment.SetEnvironmentVariable("BEAMOP_STANDIN_KICK", null);
            Environment.SetEnvironmentVariable("BEAMOP_STANDIN_EVENTS", null);
        }

        private void OnPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // The event args are ignored. The client's current property object is queued instead,
            // and its PropertyName tells callbacks apart.
            published.Add(client.NotifyBeamOpPropertyChange);
        }

        /// <summary>
        /// Waits for the next callback of that name, passing over the others.
        /// </summary>
        private BeamOpProperty Next(string name)
        {
            // One 10 second deadline covers the whole wait, not each item taken.
            DateTime end = DateTime.Now.AddSeconds(10);
            // TryTake rejects negative timeouts, so the remaining time is clamped at zero. With
            // zero, it returns at once with a queued item or with false. For example, after 9.8 s
            // of other items, it waits the last 0.2 s.
            while (published.TryTake(out BeamOpProperty p, end - DateTime.Now > TimeSpan.Zero ? end - DateTime.Now : TimeSpan.Zero))
            {
                // Items of other names are dropped for good, so tests must ask for callbacks in
                // the order they arrive.
                if (p.PropertyName == name)
                    return p;
            }
            throw new TimeoutException("no " + name);
        }

        /// <summary>
        /// Waits for the device list update that shows the receiver in that list in that state;
        /// updates of earlier changes may still come before it.
        /// </summary>
        private DeviceInfo NextList(bool connected, ManagedDeviceState state)
        {
            // Each pass consumes one OnUpdateDeviceList. The loop ends only on a match or on
            // Next's TimeoutException, and each Next has its own 10 seconds.
            while (true)
            {
                Next("OnUpdateDeviceList");
                // The update itself is not inspected. The static lists it refreshed are searched
                // for this ip in that state.
                DeviceInfo device = (connected ? MyBeamOpClient.Connected.ConnectedList : MyBeamOpClient.Standby.StandbyList)
                    .FirstOrDefault(d => d.IP == ip && d.STATE == (byte)state);
                if (device != null)
                    return device;
            }
        }

        /// <summary>
        /// Discovers the receiver at that address, as MainViewModel does at start.
        /// </summary>
        private DeviceInfo Discover(string address)
        {
            ip = address;
            // The environment is set before ManagedInitDeviceManager starts discovery.
            Environment.SetEnvironmentVariable("BEAMOP_STANDIN_RECEIVERS", "Room=" + ip);
            Environment.SetEnvironmentVariable("BEAMOP_STANDIN_CODE", Code);
            client.ManagedInitDeviceManager("1.0.0.0", false, false, false, false);
            // A discovered receiver first shows on the standby list, and its UID is kept for later
            // calls.
            DeviceInfo device = NextList(false, ManagedDeviceState.eDeviceStateStandby);
            uid = device.UID;
            return device;
        }

        /// <summary>
        /// Connects to the receiver at that address, up to the receiver asking for its code.
        /// </summary>
        private BeamOpProperty Connect(string address)
        {
            DeviceInfo device = Discover(address);

            // ManagedConnect returns 0 when the request is accepted.
            Assert.Equal(0, client.ManagedConnect(device.IP, device.PORT, "PC", device.UID));
            BeamOpProperty willConnect = Next("OnWillConnectTo");
            Assert.Equal(ip, willConnect.IpAddress);
            // The client ID is needed for login, streams and ManagedDisconnect.
            cid = willConnect.ClientID;
            Assert.NotEqual(0u, cid);
            Assert.Equal(uid, Next("OnConnected").ClientUID);
            // The PIN request is returned so a caller can check its configuration.
            return Next("OnSetPinCodeConfig");
        }

        private void LogIn(string address)
        {
            Connect(address);
            client.ManagedLogIn(uid, "PC", Code, (ushort)Code.Length);
            Next("OnLoggedIn");
        }

        /// <summary>
        /// Ends the session and waits until the receiver is back on standby, so that nothing of it
        /// reaches the next test.
        /// </summary>
        private void Disconnect()
        {
            client.ManagedDisconnect(uid, cid);
            // Waiting for standby keeps this session's list updates from reaching the next test.
            NextList(false, ManagedDeviceState.eDeviceStateStandby);
        }

        private ManagedContentID OpenStream(ManagedStreamDirection direction)
        {
            // The 1920 by 1080 passed here sets the remote view frame size checked in
            // RemoteViewSendsFullHdFrames.
            Assert.Equal(0, client.ManagedCreateStream(cid, "PC", direction, IntPtr.Zero, 1920, 1080));
            BeamOpProperty opened = Next("OnStreamOpened");
            Assert.Equal(direction, opened.StreamDir);
            // This ContentID is what start, pause, mute, stop and close take.
            return opened.ContentID;
        }

        /// <summary>
        /// Logs in to the receiver at that address and shares the screen to it.
        /// </summary>
        private ManagedContentID Share(string address)
        {
            LogIn(address);
            ManagedContentID id = OpenStream(ManagedStreamDirection.eDirection_Out);
            client.ManagedStartStream(1, id);
            Next("OnStreamStarted");
            return id;
        }

        [Fact]
        public void ConnectingWithTheShownCodeLogsIn()
        {
            BeamOpProperty ask = Connect("127.0.0.21");
            Assert.Equal(ManagedPinCodeType.ePinCodeTypeNumeric, ask.PinCodeConfig.pinCodeType);

            client.ManagedLogIn(uid, "PC", Code, (ushort)Code.Length);

            Assert.Equal(cid, Next("OnLoggedIn").ClientID);
            // After login, the receiver moves to the connected list in the Connected state.
            Assert.Equal(uid, NextList(true, ManagedDeviceState.eDeviceStateConnected).UID);
            Disconnect();
        }

        [Fact]
        public void ReceiverAddedByAddressConnectsUnderItsMac()
        {
            ip = "127.0.0.30";
            Environment.SetEnvironmentVariable("BEAMOP_STANDIN_CODE", Code);
            // No discovery is run, so only the code is set in the environment.
            client.ManagedAddManualDevice(ip);
            DeviceInfo added = NextList(false, ManagedDeviceState.eDeviceStateStandby);
            Assert.True(added.MANUAL);
            // A manually added receiver is listed with its IP as UID until connected.
            Assert.Equal(ip, added.UID);

            client.ManagedConnect(ip, added.PORT, "PC", ip);
            cid = Next("OnWillConnectTo").ClientID;
            Assert.Equal(ip, Next("OnConnected").ClientUID);
            BeamOpProperty changed = Next("OnDeviceUIDChanged");
            Assert.Equal(ip, changed.ClientUID);
            // ReplaceString holds the new UID, the MAC, which later calls must use instead of the
            // address.
            uid = changed.ReplaceString;
            Assert.Equal(added.MAC, uid);

            client.ManagedLogIn(uid, "PC", Code, (ushort)Code.Length);
            Assert.Equal(uid, NextList(true, ManagedDeviceState.eDeviceStateConnected).UID);
            Disconnect();
        }

        [Fact]
        public void WrongOrMissingCodeIsRefused()
        {
            // This is set before Connect so it applies to this session's receiver.
            Environment.SetEnvironmentVariable("BEAMOP_STANDIN_TIMEOUT", "1000");
            Connect("127.0.0.22");

            // A wrong code of the right length is used.
            client.ManagedLogIn(uid, "PC", "0000", 4);
            Assert.Equal((int)ManagedErrorCode.eErrorCodeInvalid, Next("OnLoginFailed").ErrorCode);
            // After a failed login, the receiver asks for the code again on the same client ID.
            Assert.Equal(cid, Next("OnSetPinCodeConfig").ClientID);

            // No code within the timeout: the receiver gives up and the session ends.
            Assert.Equal((int)ManagedErrorCode.eErrorCodeTimeout, Next("OnLoginFailed").ErrorCode);
            // The receiver ends the session itself, so the test waits for standby directly instead
            // of calling Disconnect.
            Assert.Equal(uid, Next("OnDisconnected").ClientUID);
            NextList(false, ManagedDeviceState.eDeviceStateStandby);
        }

        [Fact]
        public void SharingTheScreenStartsPausesAndStops()
        {
            LogIn("127.0.0.23");
            // The stream is opened apart from Share so that the start can be checked.
            ManagedContentID id = OpenStream(ManagedStreamDirection.eDirection_Out);

            client.ManagedStartStream(1, id);
            Assert.Equal(id.sid, Next("OnStreamStarted").ContentID.sid);
            // A started outgoing stream shows the receiver as Projecting.
            NextList(true, ManagedDeviceState.eDeviceStateProjecting);

            client.ManagedPauseStream(id);
            Next("OnStreamPaused");
            client.ManagedStopStream(id);
            Assert.Equal(id.sid, Next("OnStreamStopped").ContentID.sid);
            Disconnect();
        }

        [Fact]
        public void MutingTheShareMutesItOnTheReceiver()
        {
            ManagedContentID id = Share("127.0.0.26");

            client.ManagedMuteStream(id);

            Assert.Equal(id.sid, Next("OnStreamMuted").ContentID.sid);
            // The mute is also reflected as MUTED in the receiver's connected list entry.
            Assert.True(NextList(true, ManagedDeviceState.eDeviceStateProjecting).MUTED);
            client.ManagedUnmuteStream(id);
            Next("OnStreamUnmuted");
            Disconnect();
        }

        [Fact]
        public void FullScreenAndBackWhileOthersProject()
        {
            // This must be set before Share, so that one other sender is projecting and the layout
            // reports two views.
            Environment.SetEnvironmentVariable("BEAMOP_STANDIN_SENDERS", "1");
            ManagedContentID id = Share("127.0.0.27");
            Assert.Equal(2u, Next("OnStreamLayoutChanged").ReturnNumofView);

            // Each layout change raises its own OnStreamLayoutChanged with the new position.
            client.ManagedSetStreamFullScreen(id.cid, id.sid);
            Assert.Equal(ManagedPresentationPositon.eStreamLayoutPositionFullScreen, Next("OnStreamLayoutChanged").ReturnPosition);
            client.ManagedSetStreamAutoLayout(id.cid, id.sid);
            Assert.Equal(ManagedPresentationPositon.eStreamLayoutPositionAuto, Next("OnStreamLayoutChanged").ReturnPosition);
            Disconnect();
        }

        [Fact]
        public void FavouriteIsMarkedInTheDeviceList()
        {
            // Bookmarking needs only discovery, so the receiver stays on the standby list.
            Discover("127.0.0.28");

            client.ManagedBookmark(uid);
            // The condition is checked before each wait, so no wait happens if the flag is already
            // set. If it never appears, Next throws.
            while (!MyBeamOpClient.Standby.StandbyList.Exists(d => d.UID == uid && d.BOOKMARKED))
                Next("OnUpdateDeviceList");
            client.ManagedUnBookmark(uid);
            while (MyBeamOpClient.Standby.StandbyList.Exists(d => d.UID == uid && d.BOOKMARKED))
                Next("OnUpdateDeviceList");
        }

        [Fact]
        public void KickOutByTheReceiverReachesTheApp()
        {
            // This must be set before LogIn so this receiver applies it.
            Environment.SetEnvironmentVariable("BEAMOP_STANDIN_KICK", "200");
            LogIn("127.0.0.29");

            Assert.Equal((int)ManagedReasons.eReasonKickOut, Next("OnKickOut").Reason);
            // After a kick-out, Disconnect still waits for standby.
            Disconnect();
        }

        [Fact]
        public void TheReceiversOwnEventsReachTheApp()
        {
            // The entries are separated by semicolons and take effect in the order given.
            Environment.SetEnvironmentVariable("BEAMOP_STANDIN_EVENTS", "200 moderator;300 strict;400 lock;500 unlock;600 remoteviewoff;700 rename Hall;800 lost");
            LogIn("127.0.0.30");
            // The plain mode that the receiver announces at login.
            Next("onModeratorStrictEnabled");

            // The names are compared exactly, including the lower-case "on" of the moderator
            // callbacks.
            var expected = new[] { ("onModeratorEnabled", true), ("onModeratorEnabled", true), ("onModeratorStrictEnabled", true), ("OnLocked", true), ("OnUnlocked", false), ("OnRemoteViewEnabled", false) };
            foreach ((string name, bool value) in expected)
            {
                BeamOpProperty p = Next(name);
                // Each event carries the client ID of this session.
                Assert.Equal(cid, p.ClientID);
                Assert.Equal(value, p.PropertyValue);
            }

            BeamOpProperty renamed = Next("OnDeviceNameChanged");
            Assert.Equal(uid, renamed.ClientUID);
            Assert.Equal("Hall", renamed.ReplaceString);
            // The rename also reaches the connected list entry's NAME.
            Assert.Equal("Hall", NextList(true, ManagedDeviceState.eDeviceStateConnected).NAME);

            BeamOpProperty lost = Next("OnClientError");
            Assert.Equal(uid, lost.ClientUID);
            // The "lost" entry arrives as a client error with the IO code, keyed by UID.
            Assert.Equal((int)ManagedErrorCode.eErrorCodeIO, lost.ErrorCode);
            Disconnect();
        }

        [Fact]
        public void RemoteViewSendsFullHdFrames()
        {
            LogIn("127.0.0.24");
            // An incoming stream carries the remote view frames.
            ManagedContentID id = OpenStream(ManagedStreamDirection.eDirection_In);

            client.ManagedStartStream(1, id);

            BeamOpProperty frame = Next("OnReceivedRemoteViewBufferPtr");
            Assert.Equal(id.sid, frame.StreamID);
            // The size is 1920 × 1080 × 3 = 6,220,800 bytes, the frame size given to
            // ManagedCreateStream times three.
            Assert.Equal(1920 * 1080 * 3, frame.DataSize);
            Assert.NotEqual(IntPtr.Zero, frame.RvBufferPtr);
            // The stream is closed before the session ends.
            client.ManagedCloseStream(id);
            Disconnect();
        }

        [Fact]
        public void DisconnectingPutsTheReceiverBackOnStandby()
        {
            ManagedContentID id = Share("127.0.0.25");

            // The session is ended while the share is still running.
            Assert.Equal(0, client.ManagedDisconnect(uid, cid));

            // The stream closes before the disconnect is reported, and Next's dropping of skipped
            // items makes this order part of the check.
            Assert.Equal(id.sid, Next("OnStreamClosed").ContentID.sid);
            Assert.Equal(uid, Next("OnDisconnected").ClientUID);
            NextList(false, ManagedDeviceState.eDeviceStateStandby);
            // Once on standby, the receiver must also be gone from the connected list.
            Assert.DoesNotContain(MyBeamOpClient.Connected.ConnectedList, d => d.UID == uid);
        }
    }
}
