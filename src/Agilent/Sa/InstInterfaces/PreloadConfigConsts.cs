namespace Agilent.SA.InstInterfaces
{
    public static class PreloadConfigConsts
    {
        /// <summary>
        /// Share of the virtual memory limit above which a preload selection risks running out of
        /// memory.
        /// </summary>
        public const float MEMORY_THRESHOLD_WARNING_RATE = 0.9f;
    }
}
