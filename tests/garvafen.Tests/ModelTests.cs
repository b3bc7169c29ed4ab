/*
 * The model layer as the app joins it: device-list updates reaching MyBeamOpClient's lists, the
 * favourite list file behind MyBeamOpClient.Bookmark, the native address layout and the .aqj file
 * reader.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using garvafen.Model;
using Newtonsoft.Json.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace garvafen.Tests
{
    /// <summary>
    /// Each test gets a new instance, so every test has its own empty folder, which Dispose
    /// removes. The assembly attribute above runs all tests one after another, because they share
    /// MyBeamOpClient.Instance and its static lists.
    /// </summary>
    public class ModelTests : IDisposable
    {
        /// <summary>
        /// The Guid in "N" form is 32 hex digits without hyphens, so the folder name is unique and
        /// no test reads files left by another run.
        /// </summary>
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "garvafen-tests-" + Guid.NewGuid().ToString("N"));

        public ModelTests()
        {
            Directory.CreateDirectory(_dir);
        }

        public void Dispose()
        {
            // The recursive delete also removes the files the tests wrote, such as bookmark.json
            // and room.aqj.
            Directory.Delete(_dir, true);
        }

        /// <summary>
        /// Calls one of MyBeamOpClient's callbacks as the native library does.
        /// </summary>
        private static void Callback(string name, params object[] args)
        {
            try
            {
                // The name must match a non-public instance method exactly, and the arguments must
                // be in that method's parameter order.
                typeof(MyBeamOpClient).GetMethod(name, BindingFlags.Instance | BindingFlags.NonPublic)
                    .Invoke(MyBeamOpClient.Instance, args);
            }
            catch (TargetInvocationException e)
            {
                // Invoke wraps anything the callback throws in TargetInvocationException.
                // Unwrapping it lets Assert.ThrowsAny see the callback's own JsonException.
                throw e.InnerException;
            }
        }

        [Fact]
        public void DeviceListUpdateFillsStandbyAndConnected()
        {
            string connected = "{\"ConnectedList\":[{\"Name\":\"Room A\",\"IP\":\"127.0.0.2\",\"PORT\":8121,\"MAC\":\"02:00:00:00:00:02\",\"UID\":\"02:00:00:00:00:02\",\"STATE\":4}]}";
            string standby = "{\"StandbyList\":[{\"Name\":\"Room B\",\"IP\":\"127.0.0.3\",\"PORT\":8121,\"MAC\":\"02:00:00:00:00:03\",\"UID\":\"02:00:00:00:00:03\",\"STATE\":2,\"BOOKMARKED\":true}]}";

            // The first string fills the connected list and the second fills the standby list.
            Callback("OnUpdateDeviceList", connected, standby);

            // Assert.Single fails unless the list holds exactly one entry. The JSON key "Name"
            // arrives as the NAME property.
            DeviceInfo c = Assert.Single(MyBeamOpClient.Connected.ConnectedList);
            Assert.Equal("Room A", c.NAME);
            Assert.Equal(4, c.STATE);
            DeviceInfo s = Assert.Single(MyBeamOpClient.Standby.StandbyList);
            Assert.Equal("127.0.0.3", s.IP);
            Assert.True(s.BOOKMARKED);

            // A malformed list is refused and the lists stay as they were.
            Assert.ThrowsAny<Newtonsoft.Json.JsonException>(() => Callback("OnUpdateDeviceList", "{\"ConnectedList\":[", standby));
            Assert.Equal("Room A", MyBeamOpClient.Connected.ConnectedList.Single().NAME);
        }

        [Fact]
        public void FavouriteListStoresOnlyNameIpAndMac()
        {
            MyBeamOpClient client = MyBeamOpClient.Instance;
            // As at start-up, before the list was ever read.
            typeof(MyBeamOpClient).GetField("_bookmark", BindingFlags.Static | BindingFlags.NonPublic).SetValue(null, null);

            // With the cached list cleared, Bookmark is filled from this path. A file that does
            // not exist gives an empty list rather than an exception.
            client.BookmarkListFileFullName = Path.Combine(_dir, "missing.json");
            Assert.Empty(client.Bookmark.BookmarkList);
            client.BookmarkListFileFullName = Path.Combine(_dir, "bookmark.json");
            // A truncated file likewise leaves the list empty instead of throwing.
            File.WriteAllText(client.BookmarkListFileFullName, "{\"FavoriteList\":[");
            Assert.Empty(client.Bookmark.BookmarkList);

            Bookmark bookmark = new Bookmark();
            bookmark.BookmarkList.Add(new DeviceInfo { NAME = "Room A", IP = "127.0.0.2", MAC = "02:00:00:00:00:02", UID = "02:00:00:00:00:02", PORT = 8121, STATE = 4, BOOKMARKED = true, MODEL = "M1" });
            // Setting Bookmark writes the list to BookmarkListFileFullName, which is read straight
            // back below.
            client.Bookmark = bookmark;

            JObject stored = JObject.Parse(File.ReadAllText(client.BookmarkListFileFullName));
            // Properties() keeps document order, so the entry must hold exactly Name, IP and MAC
            // in that order. UID, PORT, STATE, BOOKMARKED and MODEL, all set above, are left out.
            Assert.Equal(new[] { "Name", "IP", "MAC" }, ((JObject)stored["FavoriteList"][0]).Properties().Select(p => p.Name));
            DeviceInfo read = Assert.Single(client.Bookmark.BookmarkList);
            Assert.Equal("Room A", read.NAME);
            Assert.Equal("02:00:00:00:00:02", read.MAC);
        }

        [Fact]
        public void AddressCrossesToNativeMemoryAndBack()
        {
            // SizeOf gives the struct's unmanaged size, so the block fits one Address.
            IntPtr native = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(Address)));
            try
            {
                // fDeleteOld is false because the new block holds no earlier structure to free.
                Marshal.StructureToPtr(new Address { ip = "127.0.0.2", port = 8121 }, native, false);
                // PtrToStructure builds a new managed Address from the unmanaged bytes, so equal
                // values show the string and port survive the layout.
                Address back = (Address)Marshal.PtrToStructure(native, typeof(Address));

                Assert.Equal("127.0.0.2", back.ip);
                Assert.Equal(8121, back.port);
            }
            finally
            {
                // The block is freed in finally, so a failed assert still releases it.
                Marshal.FreeHGlobal(native);
            }
        }

        [Fact]
        public void AqjFileGivesItsIp()
        {
            string path = Path.Combine(_dir, "room.aqj");
            File.WriteAllText(path, "{\"DEVICE\":{\"IP\":\"127.0.0.2\"}}");

            // getAQJIP returns the address and sets the static AQJResult, which is read only after
            // the call.
            Assert.Equal("127.0.0.2", AQJManager.getAQJIP(path));
            Assert.Equal(AQJManager.AqjResult.eOK, AQJManager.AQJResult);
        }

        [Fact]
        public void AqjFileWithoutValidIpIsAFormatError()
        {
            string path = Path.Combine(_dir, "room.aqj");
            // The 256 is outside the 0 to 255 range of an octet, so an IP that is present but
            // invalid still fails.
            File.WriteAllText(path, "{\"DEVICE\":{\"IP\":\"256.0.0.1\"}}");

            Assert.Equal(string.Empty, AQJManager.getAQJIP(path));
            Assert.Equal(AQJManager.AqjResult.eFormatError, AQJManager.AQJResult);
        }
    }
}
