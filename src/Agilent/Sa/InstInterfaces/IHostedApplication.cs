namespace Agilent.SA.InstInterfaces
{
    /// <summary>A measurement application loaded into the container. This program loads none.</summary>
    public interface IHostedApplication
    {
    }
}
