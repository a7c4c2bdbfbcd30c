namespace TrackIt.Deployment.Common
{
    /// <summary>
    /// A database and the credentials to reach it.
    /// </summary>
    public class DatabaseConnectionInfo
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="DatabaseConnectionInfo"/> class.
        /// </summary>
        public DatabaseConnectionInfo(DatabaseInfo databaseInfo, DatabaseCredentials databaseCredentials)
        {
            DatabaseInfo = databaseInfo;
            DatabaseCredentials = databaseCredentials;
        }

        /// <summary>Gets the database info.</summary>
        public DatabaseInfo DatabaseInfo { get; private set; }

        /// <summary>Gets the database credentials.</summary>
        public DatabaseCredentials DatabaseCredentials { get; private set; }
    }
}
