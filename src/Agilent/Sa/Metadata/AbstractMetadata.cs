using System.Collections.Generic;

namespace Agilent.SA.Metadata
{
    /// <summary>
    /// Describes the measurements of an application; an application's descriptor names its
    /// provider type (MetadataProvider) in the "MeasMetadata" assembly.
    /// </summary>
    public abstract class AbstractMetadata
    {
        /// <summary>The application's title for the measurement, or for the application when null.</summary>
        public abstract string GetTitle(string measurement);

        /// <summary>The names of the application's measurements.</summary>
        public abstract IEnumerable<string> GetMetadata();

        /// <summary>The measurement the application starts with.</summary>
        public abstract string ActiveMeasurement { get; }
    }
}
