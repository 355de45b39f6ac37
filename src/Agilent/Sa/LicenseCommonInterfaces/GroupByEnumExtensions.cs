namespace Agilent.SA.LicenseCommonInterfaces
{
    public static class GroupByEnumExtensions
    {
        /// <summary>True when every kind in flags is set.</summary>
        public static bool IsSet(this GroupByEnum value, GroupByEnum flags)
        {
            return flags != GroupByEnum.Null && (value & flags) == flags;
        }

        /// <summary>True when any kind in mask is set.</summary>
        public static bool AreAnySet(this GroupByEnum value, GroupByEnum mask)
        {
            return (value & mask) != GroupByEnum.Null;
        }

        /// <summary>The number of kinds that are set.</summary>
        public static int CountValues(this GroupByEnum value)
        {
            int count = 0;
            for (int bits = (int)value; bits != 0; bits &= bits - 1)
                count++;
            return count;
        }
    }
}
