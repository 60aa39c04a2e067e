namespace Galdezo.Agent.BLL
{
    public enum IdentityType
    {
        Unknown,
        User,
        Group
    }

    /// <summary>Whether deployments run for the device's system, or for its user.</summary>
    public enum DeploymentMode
    {
        None,
        User,
        System
    }
}
