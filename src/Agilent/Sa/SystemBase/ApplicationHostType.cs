/*
 * Records whether the program runs on a PC or on the instrument; the two flags start as opposites.
 */
namespace Agilent.Sa.SystemBase
{
    public class ApplicationHostType
    {
        public ApplicationHostType(bool pchosted)
        {
            PcHosted = pchosted;
            InstrumentHosted = !PcHosted;
        }
        public bool PcHosted { get; internal set; }
        public bool InstrumentHosted { get; internal set; }
    }
}
