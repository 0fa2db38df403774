namespace Calmezo
{
    using System;

    public static class IntExtensions
    {
        public static TimeSpan Seconds(this int value)
        {
            return TimeSpan.FromSeconds(value);
        }
    }
}
