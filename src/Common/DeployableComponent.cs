namespace TrackIt.Deployment.Common
{
    /// <summary>
    /// The parts of the system that are deployed; uninstall removes them in reverse order.
    /// </summary>
    public enum DeployableComponent
    {
        /// <summary>The server, deployed to the system root.</summary>
        Server,
        /// <summary>The web site, deployed to the web root.</summary>
        Web
    }
}
