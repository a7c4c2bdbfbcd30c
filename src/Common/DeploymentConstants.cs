namespace TrackIt.Deployment.Common
{
    /// <summary>
    /// Names shared by the deployment parts.
    /// </summary>
    public static class DeploymentConstants
    {
        /// <summary>The logging category of messages meant for the user.</summary>
        public const string UserMessageLoggingCategory = "UserMessage";

        /// <summary>The prefix of the schema owner's database user name.</summary>
        public const string SchemaOwnerDatabaseUserPrefix = "SchemaOwner";
    }
}
