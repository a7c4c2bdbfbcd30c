namespace TrackIt.Deployment.Common
{
    /// <summary>
    /// How to sign in to a database server.
    /// </summary>
    public class DatabaseCredentials
    {
        /// <summary>
        /// Initializes credentials that use integrated security: the server authenticates the OS user.
        /// </summary>
        public DatabaseCredentials()
        {
            UseIntegratedSecurity = true;
        }

        /// <summary>
        /// Initializes credentials with a user name and password.
        /// </summary>
        public DatabaseCredentials(string userName, string password)
        {
            UserName = userName;
            Password = password;
        }

        /// <summary>Gets a value indicating whether integrated security is used.</summary>
        public bool UseIntegratedSecurity { get; private set; }

        /// <summary>Gets the user name.</summary>
        public string UserName { get; private set; }

        /// <summary>Gets the password.</summary>
        public string Password { get; private set; }
    }
}
