using System.Collections;

namespace Agilent.SA.InstInterfaces
{
    /// <summary>Data that the instrument's hardware layer publishes, such as its platform database.</summary>
    public interface ISystemDataService
    {
        IDictionary DataDictionary { get; }
    }
}
