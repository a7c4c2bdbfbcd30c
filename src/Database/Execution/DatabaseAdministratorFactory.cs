using TrackIt.Deployment.Common;

namespace TrackIt.Deployment.Database.Execution
{
    /// <summary>
    /// Creates database administrators.
    /// </summary>
    public class DatabaseAdministratorFactory
    {
        /// <summary>
        /// Gets the administrator of a database.
        /// </summary>
        public DatabaseAdministrator GetDatabaseAdministrator(DatabaseConnectionInfo databaseConnectionInfo)
        {
            return new DatabaseAdministrator(databaseConnectionInfo);
        }
    }
}
