using System.Collections.Specialized;

namespace Agilent.SA.InstInterfaces
{
    /// <summary>What the instrument knows of one installed measurement application.</summary>
    public interface IApplicationInfo
    {
        string Name { get; }
        string Title { get; }
        string ScpiName { get; }
        string ScpiLongName { get; }
        int ApplicationID { get; }
        /// <summary>True for an application installed in the Applications folder, false for an external one.</summary>
        bool BuiltIn { get; }
        /// <summary>Whether the application's license enables it.</summary>
        bool Enabled { get; }
        long EstimatedMemoryGrowth { get; set; }
        long EstimatedMemoryMaxUsage { get; set; }
        /// <summary>Names of the applications that must be preloaded with this one.</summary>
        StringCollection DependentApps { get; }
    }
}
