/*
 * Keeps per-server user keys and device IDs in memory and mirrors them in a binary file of record
 * chains linked by byte offset. An 8-byte header holds the first server record's offset. Each
 * server record holds its first user's offset, then the next server's offset, then its ID. Each
 * user record holds the device ID, the next user's offset, the name and the key. The constructor
 * reads every chain into the nested Store and ServerKeyStore objects, whose list order follows
 * chain order. AddEntry and DeleteEntry update those objects and append to or patch the file,
 * which only grows.
 */
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace LorriLin.PositiveID
{
    class KeyStore
    {
        /// <summary>
        /// One user under one server. Offset is its record's file position; 0 means not yet
        /// written, since position 0 holds the header.
        /// </summary>
        private class UserEntry
        {
            public string UserName { get; private set; }
            public string ServerKey { get; private set; }
            public int DeviceID { get; private set; }
            public long Offset { get; set; }

            public UserEntry(string username, string key, int devId)
            {
                UserName = username;
                ServerKey = key;
                DeviceID = devId;
            }
        }

        /// <summary>
        /// Users of one server, held twice: the dictionary gives lookup by name and the linked list
        /// keeps the file's user-chain order, so every add and delete must touch both.
        /// </summary>
        private class ServerKeyStore
        {
            private readonly IDictionary<string, UserEntry> users;
            private readonly LinkedList<UserEntry> userList;
            public string ServerID { get; private set; }
            public long Offset { get; set; }
            public int Count { get { return users.Count; } }
            /// <summary>
            /// Offset of the user just before the last one, read right after a new user is added.
            /// With A and B stored and C just added, the list is A, B, C and this returns B's
            /// offset, whose next-pointer SaveEntry then points at C. With fewer than two users it
            /// returns 0, marking the new user as the first.
            /// </summary>
            public long LastUserOffset
            {
                get
                {
                    if (Count < 2)
                    {
                        return 0;
                    }
                    UserEntry entry = userList.Last.Previous.Value;
                    return entry != null ? entry.Offset : 0;
                }
            }

            public ServerKeyStore(string serverId)
            {
                ServerID = serverId;
                users = new Dictionary<string, UserEntry>();
                userList = new LinkedList<UserEntry>();
            }

            /// <summary>
            /// Returns null for a name already present and leaves the existing entry unchanged.
            /// </summary>
            public UserEntry AddUser(string name, string key, int devId)
            {
                if (!users.ContainsKey(name))
                {
                    UserEntry newEntry = new UserEntry(name, key, devId);
                    userList.AddLast(newEntry);
                    users[name] = newEntry;
                    return newEntry;
                }
                return null;
            }

            public UserEntry GetUser(string name)
            {
                return !users.ContainsKey(name) ? null : users[name];
            }

            public bool DeleteUser(string name)
            {
                if (users.ContainsKey(name))
                {
                    UserEntry entry = users[name];
                    userList.Remove(entry);
                    users.Remove(name);
                    return true;
                }
                return false;
            }

            /// <summary>
            /// Find walks the list comparing entries by reference, so cost grows with the user
            /// count. Null comes back for a null, unknown or last user.
            /// </summary>
            public UserEntry GetNextUser(UserEntry user)
            {
                if (user != null)
                {
                    LinkedListNode<UserEntry> node = userList.Find(user);
                    if (node != null && node.Next != null)
                    {
                        return node.Next.Value;
                    }
                }
                return null;
            }

            public UserEntry GetPreviousUser(UserEntry user)
            {
                if (user != null)
                {
                    LinkedListNode<UserEntry> node = userList.Find(user);
                    if (node != null && node.Previous != null)
                    {
                        return node.Previous.Value;
                    }
                }
                return null;
            }

            public List<string> GetUserNames()
            {
                List<string> users = new List<string>();
                foreach (UserEntry entry in userList)
                {
                    users.Add(entry.UserName);
                }
                return users;
            }
        }

        /// <summary>
        /// All servers, with the same dictionary-plus-list pairing as ServerKeyStore; the list
        /// follows the file's server chain.
        /// </summary>
        private class Store
	    {
            private readonly IDictionary<string, ServerKeyStore> store;
            private readonly LinkedList<ServerKeyStore> serverList;
		    public int Count { get { return store.Count; } }
            /// <summary>
            /// Same rule as LastUserOffset: the offset of the server before the newest one, or 0
            /// when there are fewer than two.
            /// </summary>
            public long LastServerOffset
            {
                get
                {
                    if (Count < 2)
                    {
                        return 0;
                    }
                    ServerKeyStore entry = serverList.Last.Previous.Value;
                    return entry != null ? entry.Offset : 0;
                }
            }

		    public Store()
		    {
                store = new Dictionary<string, ServerKeyStore>();
                serverList = new LinkedList<ServerKeyStore>();
		    }

		    public ServerKeyStore AddServer(string name)
		    {
                if (!store.ContainsKey(name))
                {
                    ServerKeyStore newEntry = new ServerKeyStore(name);
                    store[name] = newEntry;
                    serverList.AddLast(newEntry);
                    return newEntry;
                }
                return null;
            }

            public ServerKeyStore GetServer(string name)
            {
                return !store.ContainsKey(name) ? null : store[name];
            }

            /// <summary>
            /// Only memory changes here; RemoveUser has already unlinked the record in the file.
            /// </summary>
            public bool DeleteServer(string name)
            {
                if (store.ContainsKey(name))
                {
                    ServerKeyStore entry = store[name];
                    serverList.Remove(entry);
                    store.Remove(name);
                    return true;
                }
                return false;
            }

            public ServerKeyStore GetNextServer(ServerKeyStore server)
            {
                if (server != null)
                {
                    LinkedListNode<ServerKeyStore> node = serverList.Find(server);
                    if (node != null && node.Next != null)
                    {
                        return node.Next.Value;
                    }
                }
                return null;
            }

            public ServerKeyStore GetPreviousServer(ServerKeyStore server)
            {
                if (server != null)
                {
                    LinkedListNode<ServerKeyStore> node = serverList.Find(server);
                    if (node != null && node.Previous != null)
                    {
                        return node.Previous.Value;
                    }
                }
                return null;
            }

            public List<string> GetServerNames()
            {
                List<string> servers = new List<string>();
                foreach (ServerKeyStore server in serverList)
                {
                    servers.Add(server.ServerID);
                }
                return servers;
            }
        }

        private readonly string fileName;
	    private readonly Store store;

	    /// <summary>
	    /// The whole file is read at construction, and a missing file is created empty.
	    /// </summary>
	    public KeyStore(string filename)
	    {
		    fileName = filename;
		    store = new Store();
		    LoadStore();
	    }

	    private void LoadStore()
	    {
		    if (File.Exists(fileName))
		    {
                using (BinaryReader reader = new BinaryReader(File.Open(fileName, FileMode.Open, FileAccess.Read), Encoding.UTF8))
                {
                    // The header holds the first server's offset; 0, as in a new file, ends the
                    // loop at once.
                    long nextOffset = reader.ReadInt64();
                    while (nextOffset > 0)
                    {
                        nextOffset = ReadServer(reader, nextOffset);
                    }
                }
            }
            else
            {
                using (BinaryWriter writer = new BinaryWriter(File.Create(fileName)))
                {
                    // An 8-byte zero header stands for an empty server chain.
                    writer.Write(0L);
                }
            }
	    }

	    /// <summary>
	    /// Reads the server record at offset, follows its user chain, and returns the next server's
	    /// offset so LoadStore can go on. Each read seeks first because the chain order need not
	    /// match the order of records in the file.
	    /// </summary>
	    private long ReadServer(BinaryReader reader, long offset)
	    {
            reader.BaseStream.Seek(offset, SeekOrigin.Begin);
            long nextEntry = reader.ReadInt64();
            long nextServer = reader.ReadInt64();
            string serverId = reader.ReadString();
            ServerKeyStore serverStore = store.AddServer(serverId);
            serverStore.Offset = offset;
            while (nextEntry > 0)
            {
                nextEntry = ReadUser(reader, nextEntry, serverStore);
            }
            return nextServer;
	    }

        private static long ReadUser(BinaryReader reader, long offset, ServerKeyStore serverStore)
	    {
            reader.BaseStream.Seek(offset, SeekOrigin.Begin);
            int devId = reader.ReadInt32();
            long nextOffset = reader.ReadInt64();
            string username = reader.ReadString();
            string serverKey = reader.ReadString();
            // A name met twice in one chain keeps its first key and device but takes the later
            // record's offset.
            UserEntry entry = serverStore.GetUser(username) ?? serverStore.AddUser(username, serverKey, devId);
            entry.Offset = offset;
            return nextOffset;
	    }

        /// <summary>
        /// Appends the user's record, and before it the server's record if that was never written.
        /// Each new record is linked into its chain by overwriting the previous record's
        /// next-pointer. The server and user must already be last in the in-memory lists, because
        /// the Last...Offset properties depend on that.
        /// </summary>
        private void SaveEntry(ServerKeyStore server, UserEntry user)
        {
            using (BinaryWriter writer = new BinaryWriter(File.Open(fileName, FileMode.Open, FileAccess.Write)))
            {
                // Only used when the server record is new; for a server already written this value
                // is ignored.
                long previousServerOffset = store.LastServerOffset;
                long previousUserOffset = 0;
                if (server.Offset == 0)
                {
                    // Seeking to the end returns the file length, which becomes the new record's
                    // offset.
                    server.Offset = writer.BaseStream.Seek(0, SeekOrigin.End);
                    writer.Write(0L);
                    writer.Write(0L);
                    writer.Write(server.ServerID);
                    if (previousServerOffset > 0)
                    {
                        // Skipping the 8-byte first-user pointer reaches the previous server's
                        // next-server pointer.
                        writer.BaseStream.Seek(previousServerOffset + 8, SeekOrigin.Begin);
                        writer.Write(server.Offset);
                    }
                    else
                    {
                        // With no earlier server, the header at position 0 now points at this one.
                        writer.BaseStream.Seek(0, SeekOrigin.Begin);
                        writer.Write(server.Offset);
                    }
                }
                else
                {
                    previousUserOffset = server.LastUserOffset;
                }
                user.Offset = writer.BaseStream.Seek(0, SeekOrigin.End);
                writer.Write(user.DeviceID);
                writer.Write(0L);
                writer.Write(user.UserName);
                writer.Write(user.ServerKey);
                // For example, a first server with ID "abc" in a new file goes at 8 and takes 8 +
                // 8 + 4 bytes, the string being a one-byte length prefix plus three characters.
                // Its user record then lands at 28, and 28 is written into the server's first-user
                // pointer at 8.
                if (previousUserOffset == 0)
                {
                    writer.BaseStream.Seek(server.Offset, SeekOrigin.Begin);
                    writer.Write(user.Offset);
                }
                else
                {
                    // Skipping the 4-byte device ID reaches the previous user's next-pointer.
                    writer.BaseStream.Seek(previousUserOffset + 4, SeekOrigin.Begin);
                    writer.Write(user.Offset);
                }
            }
        }

		public void AddEntry(string server, string username, string key, int devId)
		{
            // A name already present is deleted first, so its new key and device replace the old.
            DeleteEntry(server, username);
            ServerKeyStore serverStore = store.GetServer(server) ?? store.AddServer(server);
            // The DeleteEntry call above has removed any earlier entry, so this yields a new entry
            // rather than null.
            UserEntry entry = serverStore.AddUser(username, key, devId);
            SaveEntry(serverStore, entry);
		}

        /// <summary>
        /// Unlinks the user's record in the file by rewriting one pointer, and the record's bytes
        /// stay behind. Neighbours come from the in-memory lists, so this must run before
        /// DeleteUser drops the entry.
        /// </summary>
        private bool RemoveUser(ServerKeyStore server, UserEntry user)
        {
            using (BinaryWriter writer = new BinaryWriter(File.Open(fileName, FileMode.Open, FileAccess.Write)))
            {
                UserEntry previousUser = server.GetPreviousUser(user);
                UserEntry nextUser = server.GetNextUser(user);
                long nextOffset = nextUser == null ? 0 : nextUser.Offset;
                // When a user comes before it, that user's next-pointer now skips the removed one.
                if (previousUser != null)
                {
                    writer.BaseStream.Seek(previousUser.Offset + 4, SeekOrigin.Begin);
                    writer.Write(nextOffset);
                }
                else if (server.Count == 1)
                {
                    // The only user is going, so the whole server record is unlinked: the previous
                    // server, or the header, is pointed at the next server.
                    ServerKeyStore nextServer = store.GetNextServer(server);
                    long nextServerOffset = nextServer == null ? 0 : nextServer.Offset;
                    ServerKeyStore previousServer = store.Count > 1 ? store.GetPreviousServer(server) : null;
                    if (previousServer != null)
                    {
                        writer.BaseStream.Seek(previousServer.Offset + 8, SeekOrigin.Begin);
                        writer.Write(nextServerOffset);
                    }
                    else
                    {
                        writer.BaseStream.Seek(0, SeekOrigin.Begin);
                        writer.Write(nextServerOffset);
                    }
                }
                else
                {
                    // For the first of several users, the server's first-user pointer moves to the
                    // second user.
                    writer.BaseStream.Seek(server.Offset, SeekOrigin.Begin);
                    writer.Write(nextOffset);
                }
            }
            return true;
        }

        /// <summary>
        /// Removes a user from the file and from memory, then drops the server as well once it has
        /// no users left. Returns false when either name is unknown.
        /// </summary>
        public bool DeleteEntry(string server, string username)
        {
            ServerKeyStore serverStore = store.GetServer(server);
            if (serverStore != null)
            {
                UserEntry entry = serverStore.GetUser(username);
                if (entry != null)
                {
                    if (!RemoveUser(serverStore, entry))
                    {
                        return false;
                    }
                    if (!serverStore.DeleteUser(username))
                    {
                        return false;
                    }
                    if (serverStore.Count == 0)
                    {
                        return store.DeleteServer(server);
                    }
                    return true;
                }
            }
            return false;
        }

        private UserEntry GetUser(string server, string username)
        {
            ServerKeyStore serverStore = store.GetServer(server);
            return serverStore == null ? null : serverStore.GetUser(username);
        }

        /// <summary>
        /// A missing server or user gives an empty string here and -1 from GetDeviceID.
        /// </summary>
        public string GetServerKey(string server, string username)
        {
            UserEntry entry = GetUser(server, username);
            return entry != null ? entry.ServerKey : "";
        }

        public int GetDeviceID(string server, string username)
        {
            UserEntry entry = GetUser(server, username);
            return entry != null ? entry.DeviceID : -1;
        }

	    /// <summary>
	    /// Servers come out sorted by name, while each user list keeps file-chain order.
	    /// </summary>
	    public SortedDictionary<string, List<string>> GetAllUsers()
	    {
            List<string> serverNames = store.GetServerNames();
            SortedDictionary<string, List<string>> result = new SortedDictionary<string, List<string>>();
            foreach (string serverName in serverNames)
            {
                result[serverName] = store.GetServer(serverName).GetUserNames();
            }
            return result;
	    }
    }
}
