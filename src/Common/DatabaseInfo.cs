namespace TrackIt.Deployment.Common
{
    /// <summary>
    /// Where a database is.
    /// </summary>
    public class DatabaseInfo
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="DatabaseInfo"/> class.
        /// </summary>
        public DatabaseInfo(DatabaseType databaseType, string serverName, string databaseName)
        {
            DatabaseType = databaseType;
            ServerName = serverName;
            DatabaseName = databaseName;
        }

        /// <summary>Gets the database type.</summary>
        public DatabaseType DatabaseType { get; private set; }

        /// <summary>Gets the server name.</summary>
        public string ServerName { get; private set; }

        /// <summary>Gets the database name.</summary>
        public string DatabaseName { get; private set; }
    }
}
