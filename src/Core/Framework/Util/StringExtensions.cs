namespace Core.Framework.Util
{
    public static class StringExtensions
    {
        /// <summary>
        /// 0 when the text is not a whole number.
        /// </summary>
        public static int ToInt(this string value)
        {
            int.TryParse(value, out int result);
            return result;
        }
    }
}
