namespace Calmezo
{
    using System;

    public static class ObjectExtensions
    {
        /// <summary>
        /// Returns func(value), or default(TResult) when value is null.
        /// </summary>
        public static TResult IfDefined<T, TResult>(this T value, Func<T, TResult> func)
        {
            if (value == null)
            {
                return default(TResult);
            }

            return func(value);
        }
    }
}
