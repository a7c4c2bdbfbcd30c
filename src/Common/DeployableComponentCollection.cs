using System.Collections.Generic;

namespace TrackIt.Deployment.Common
{
    /// <summary>
    /// A list of deployable components.
    /// </summary>
    public class DeployableComponentCollection : List<DeployableComponent>
    {
    }
}
