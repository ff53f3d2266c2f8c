using System;
using System.IO;
using LorriLin.PositiveID;
using Xunit;

namespace Security.Tests
{
    [Collection("StandIn")]
    public class PositiveIDTests
    {
        private static readonly string StoreFolder = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "LorriLin", "PositiveID");
        private readonly StandIn standIn;

        public PositiveIDTests(StandIn standIn)
        {
            this.standIn = standIn;
            // xUnit makes a new instance for each test, so every test starts without the
            // machine-wide key store folder.
            new PositiveIDClient().Uninstall();
        }

        private static PositiveIDClient Client(string user)
        {
            return new PositiveIDClient { Server = "127.0.0.1", Port = StandIn.Port, Context = "pinsafe", UserName = user };
        }

        [Fact]
        public void RequestedKeyRegistersThisComputerThenItAuthenticates()
        {
            // The server keeps an 8-digit key for alice and prints it; LastKey returns the last
            // one printed.
            Assert.True(Client("alice").RequestRegistrationKey());
            PositiveIDClient client = Client("alice");
            Assert.True(client.DeviceID < 0);
            client.RegistrationKey = standIn.LastKey("alice");
            Assert.True(client.Register(), client.LastError);
            Assert.True(client.DeviceID >= 0);
            PositiveIDClient later = Client("alice");
            Assert.Equal(client.DeviceID, later.DeviceID);
            Assert.True(later.Authenticate(), later.LastError);

            int device = later.DeviceID;
            Assert.True(later.RequestRegistrationKey());
            later.RegistrationKey = standIn.LastKey("alice");
            // A second registration gets the server's next device number and replaces alice's
            // entry for this server, so the id changes and the new key authenticates.
            Assert.True(later.Register(), later.LastError);
            Assert.NotEqual(device, later.DeviceID);
            Assert.True(later.Authenticate(), later.LastError);
        }

        [Fact]
        public void WrongOrReusedKeyFailsToRegister()
        {
            Assert.True(Client("bob").RequestRegistrationKey());
            string key = standIn.LastKey("bob");
            PositiveIDClient client = Client("bob");
            // The extra digit gives nine digits, which can't equal the issued eight; the 403 body
            // becomes LastError.
            client.RegistrationKey = key + "0";
            Assert.False(client.Register());
            Assert.Equal("Invalid registration key", client.LastError);
            client.RegistrationKey = key;
            Assert.True(client.Register(), client.LastError);
            // The server drops an issued key once it is used, so the same key fails the second
            // time.
            Assert.False(client.Register());
            Assert.Equal("Invalid registration key", client.LastError);
        }

        [Fact]
        public void UnregisteredUserFailsToAuthenticate()
        {
            PositiveIDClient client = Client("bob");
            // With the store just removed, the client sends device -1 and an empty key, which the
            // server rejects whatever bob registered earlier.
            Assert.False(client.Authenticate());
            Assert.Contains("not registered", client.LastError);
        }

        [Fact]
        public void UnreachableServerFailsWithTheExceptionMessage()
        {
            PositiveIDClient client = Client("alice");
            // The refused connection gives a WebException with no response, so its message becomes
            // LastError.
            client.Port = StandIn.DeadPort;
            Assert.False(client.RequestRegistrationKey());
            Assert.False(string.IsNullOrEmpty(client.LastError));
        }

        [Fact]
        public void InstallCreatesTheStoreAndUninstallRemovesIt()
        {
            PositiveIDClient client = new PositiveIDClient();
            client.Install();
            Assert.True(File.Exists(Path.Combine(StoreFolder, "KeyStore.dat")));
            client.Uninstall();
            Assert.False(Directory.Exists(StoreFolder));
        }

        [Fact]
        public void KeyStoreKeepsServersAndUsersAcrossReloadAndDeletes()
        {
            string file = Path.GetTempFileName();
            File.Delete(file);
            KeyStore store = new KeyStore(file);
            store.AddEntry("one", "a", "ka", 1);
            store.AddEntry("two", "b", "kb", 2);
            store.AddEntry("one", "c", "kc", 3);
            store.AddEntry("three", "d", "kd", 4);
            store.AddEntry("one", "e", "ke", 5);
            store.AddEntry("two", "f", "kf", 6);

            store = new KeyStore(file);
            Assert.Equal(new[] { "a", "c", "e" }, store.GetAllUsers()["one"]);
            Assert.Equal("kf", store.GetServerKey("two", "f"));
            Assert.Equal(4, store.GetDeviceID("three", "d"));
            // A missing user gives -1 and a missing server an empty key.
            Assert.Equal(-1, store.GetDeviceID("three", "a"));
            Assert.Equal("", store.GetServerKey("four", "a"));

            Assert.True(store.DeleteEntry("one", "c"));
            Assert.True(store.DeleteEntry("two", "b"));
            Assert.True(store.DeleteEntry("three", "d"));
            Assert.False(store.DeleteEntry("three", "d"));
            store.AddEntry("one", "g", "kg", 7);
            store.AddEntry("three", "h", "kh", 8);
            // Adding an existing server and user replaces the key and moves the user to the end,
            // hence e, g, a below.
            store.AddEntry("one", "a", "ka2", 9);

            store = new KeyStore(file);
            // The expected order is one, three, two, not the order in which servers were first
            // added.
            Assert.Equal(new[] { "one", "three", "two" }, store.GetAllUsers().Keys);
            Assert.Equal(new[] { "e", "g", "a" }, store.GetAllUsers()["one"]);
            Assert.Equal("ka2", store.GetServerKey("one", "a"));
            Assert.Equal(new[] { "f" }, store.GetAllUsers()["two"]);
            Assert.Equal(8, store.GetDeviceID("three", "h"));
            File.Delete(file);
        }
    }
}
