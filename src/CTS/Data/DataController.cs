/*
 * Reads every connection string of the program's .config into a profile keyed by name when
 * DataController is first used, and keeps the first one read as DefaultConnection.
 */
using System.Collections.Generic;
using System.Configuration;

namespace CTS.Data
{
    public class Connection
    {
        public string Name { get; set; }

        public string ConnectString { get; set; }
    }

    public class ConnectionProfile
    {
        public Dictionary<string, Connection> Connections { get; } = new Dictionary<string, Connection>();
    }

    /// <summary>
    /// The connections of the program's .config, by name; the first one is the default.
    /// </summary>
    public static class DataController
    {
        public static ConnectionProfile ConnectionProfile { get; } = Load();

        /// <summary>
        /// Set only inside Load while the static ConnectionProfile is being built. It stays null
        /// when the .config holds no connection strings.
        /// </summary>
        public static Connection DefaultConnection { get; private set; }

        static ConnectionProfile Load()
        {
            var profile = new ConnectionProfile();
            foreach (ConnectionStringSettings cs in ConfigurationManager.ConnectionStrings)
            {
                var connection = new Connection { Name = cs.Name, ConnectString = cs.ConnectionString };
                profile.Connections.Add(cs.Name, connection);
                if (DefaultConnection == null)
                    DefaultConnection = connection;
            }

            return profile;
        }
    }
}
