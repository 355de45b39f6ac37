namespace Agilent.Common.MemoryManager
{
    /// <summary>Manages the measurement arrays of type T. This program keeps none.</summary>
    public class ArrayManager<T>
    {
    }
}
