using Npgsql;

using TrackIt.Deployment.Common;
using TrackIt.Framework.ErrorHandling;

namespace TrackIt.Deployment.Database.Execution
{
    /// <summary>
    /// Creates, deletes, changes and reads one PostgreSQL database.
    /// </summary>
    public class DatabaseAdministrator
    {
        private readonly DatabaseConnectionInfo databaseConnectionInfo;

        internal DatabaseAdministrator(DatabaseConnectionInfo databaseConnectionInfo)
        {
            this.databaseConnectionInfo = databaseConnectionInfo;
        }

        /// <summary>
        /// Creates the schema owner's login role, or sets its password where it exists, and the
        /// database owned by it where the database is missing.
        /// </summary>
        public void CreateDatabase(string schemaOwnerUserName, string schemaOwnerPassword)
        {
            using (NpgsqlConnection connection = OpenConnection("postgres"))
            {
                bool roleExists = ExecuteScalar(connection, "SELECT 1 FROM pg_roles WHERE rolname = $1", schemaOwnerUserName) != null;
                string roleFormat = roleExists ? "SELECT format('ALTER ROLE %I LOGIN PASSWORD %L', $1, $2)" : "SELECT format('CREATE ROLE %I LOGIN PASSWORD %L', $1, $2)";
                ExecuteFormatted(connection, roleFormat, schemaOwnerUserName, schemaOwnerPassword);

                if (ExecuteScalar(connection, "SELECT 1 FROM pg_database WHERE datname = $1", DatabaseName) == null)
                {
                    ExecuteFormatted(connection, "SELECT format('CREATE DATABASE %I OWNER %I', $1, $2)", DatabaseName, schemaOwnerUserName);
                }
            }
        }

        /// <summary>
        /// Deletes the database, closing its connections.
        /// </summary>
        public void DeleteDatabase()
        {
            using (NpgsqlConnection connection = OpenConnection("postgres"))
            {
                ExecuteFormatted(connection, "SELECT format('DROP DATABASE %I WITH (FORCE)', $1)", DatabaseName);
            }
        }

        /// <summary>
        /// Runs a script, or one statement with its parameters in the order of $1, $2 and so on.
        /// </summary>
        public void ExecuteScript(string script, params object[] parameterValues)
        {
            using (NpgsqlConnection connection = OpenConnection(DatabaseName))
            {
                ExecuteScalar(connection, script, parameterValues);
            }
        }

        /// <summary>
        /// Reads the product version kept in the database.
        /// </summary>
        public ProductVersionInfo ReadProductVersionInfo(bool allowMissingVersion)
        {
            string versionNumber = QueryMetadata<string>(new MetadataQuery("SELECT Value FROM DatabaseProperty WHERE Name = $1", "ProductVersion"));

            if (versionNumber != null)
            {
                return new ProductVersionInfo(versionNumber);
            }

            if (allowMissingVersion)
            {
                return null;
            }

            throw new DeploymentException(DeploymentErrorCode.DatabaseVersionNotFound, DatabaseName);
        }

        /// <summary>
        /// Runs a query.
        /// </summary>
        public T QueryMetadata<T>(MetadataQuery metadataQuery) where T : class
        {
            using (NpgsqlConnection connection = OpenConnection(DatabaseName))
            {
                return ExecuteScalar(connection, metadataQuery.CommandText, metadataQuery.ParameterValues) as T;
            }
        }

        /// <summary>
        /// Rebuilds the database's indexes and analyses its tables.
        /// </summary>
        public void MaintainIndexes()
        {
            using (NpgsqlConnection connection = OpenConnection(DatabaseName))
            {
                ExecuteFormatted(connection, "SELECT format('REINDEX DATABASE %I', $1)", DatabaseName);
                ExecuteScalar(connection, "ANALYZE");
            }
        }

        private string DatabaseName
        {
            get { return databaseConnectionInfo.DatabaseInfo.DatabaseName; }
        }

        private NpgsqlConnection OpenConnection(string databaseName)
        {
            NpgsqlConnectionStringBuilder builder = new NpgsqlConnectionStringBuilder();
            builder.Host = databaseConnectionInfo.DatabaseInfo.ServerName;
            builder.Database = databaseName;
            builder.Pooling = false;

            if (!databaseConnectionInfo.DatabaseCredentials.UseIntegratedSecurity)
            {
                builder.Username = databaseConnectionInfo.DatabaseCredentials.UserName;
                builder.Password = databaseConnectionInfo.DatabaseCredentials.Password;
            }

            NpgsqlConnection connection = new NpgsqlConnection(builder.ConnectionString);
            connection.Open();

            return connection;
        }

        /// <summary>
        /// Runs the statement that a format query builds, so that the server quotes its names and literals.
        /// </summary>
        private static void ExecuteFormatted(NpgsqlConnection connection, string formatQuery, params object[] parameterValues)
        {
            ExecuteScalar(connection, (string)ExecuteScalar(connection, formatQuery, parameterValues));
        }

        private static object ExecuteScalar(NpgsqlConnection connection, string commandText, params object[] parameterValues)
        {
            using (NpgsqlCommand command = new NpgsqlCommand(commandText, connection))
            {
                foreach (object parameterValue in parameterValues)
                {
                    command.Parameters.Add(new NpgsqlParameter { Value = parameterValue });
                }

                return command.ExecuteScalar();
            }
        }
    }
}
