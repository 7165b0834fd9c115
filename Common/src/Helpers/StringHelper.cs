/*
 * Checks whether a string is non-empty and made up only of ASCII digits, returning false for null
 * or empty input.
 */
namespace Common.Helpers
{
    public static class StringHelper
    {
        private const int LowerLimitForDigit = 48; // ASCII value for '0'
        private const int UpperLimitForDigit = 57; // ASCII value for '9'
        public static bool IsOnlyDigits(string inputString)
        {
            if (inputString != null && inputString.Length > 0)
            {
                bool isOnlyDigits = true;
                foreach (char c in inputString)
                {
                    // Comparing raw char codes limits the accepted range to '0' through '9', so a
                    // sign, space or non-ASCII digit makes the result false.
                    if (c < LowerLimitForDigit || c > UpperLimitForDigit)
                    {
                        isOnlyDigits = false;
                        break;
                    }
                }
                return isOnlyDigits;
            }
            return false;
        }
    }
}
