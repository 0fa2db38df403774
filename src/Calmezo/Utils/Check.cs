namespace Calmezo.Utils
{
    using System;

    public static class Check
    {
        public static void ThrowIfArgIsNull(object arg, string argName)
        {
            if (arg == null)
            {
                throw new ArgumentNullException(argName);
            }
        }
    }
}
