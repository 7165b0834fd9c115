using Common.Models;
using System;
using System.Collections.Generic;
using System.Security.Cryptography;

namespace Common.Helpers
{
    /// <summary>
    /// Helpers that work on SecureString contents through temporary byte arrays that are zeroed
    /// once the callback returns or throws.
    /// </summary>
    public static class SecureStringHelper
    {
        /// <summary>
        /// An immutable collection of numerical characters from 0 to 9
        /// </summary>
        public static readonly List<char> NumericalCharacters = ['0', '1', '2', '3', '4', '5', '6', '7', '8', '9'];

        public static bool IsSecureStringEqual(this SecureString firstString, SecureString secondString)
        {
            if (firstString != null && secondString != null)
            {
                // The comparison runs inside two nested callbacks so both byte buffers are cleared
                // when it finishes.
                return ProcessSecureString(firstString, firstBytes =>
                {
                    return ProcessSecureString(secondString, secondBytes =>
                    {
                        // The loop returns at the first differing byte, so the time taken depends
                        // on where the strings differ.
                        if (firstBytes.Length == secondBytes.Length)
                        {
                            for (int i = 0; i < firstBytes.Length; i++)
                            {
                                if (firstBytes[i] != secondBytes[i])
                                {
                                    return false;
                                }
                            }
                            return true;
                        }
                        else
                        {
                            return false;
                        }
                    });
                });
            }
            else
            {
                // Two null strings count as equal; one null and one non-null do not.
                return firstString == null && secondString == null;
            }
        }

        /// <summary>
        /// Returns false for null or empty input; each byte is widened to char before the lookup,
        /// so only characters whose bytes fall in the allowed set pass.
        /// </summary>
        public static bool SecureStringContainsOnly(this SecureString secureString, List<char> allowedCharacters)
        {
            if (secureString == null || secureString.IsEmpty)
            {
                return false;
            }
            else
            {
                return ProcessSecureString(secureString, characters =>
                {

                    if (characters != null && characters.Length > 0)
                    {
                        foreach (char character in characters)
                        {
                            if (!allowedCharacters.Contains(character))
                            {
                                return false;
                            }
                        }
                    }
                    else
                    {
                        // Reaching here means the string reported content but produced no bytes.
                        throw new FormatException("Invalid bytes in SecureString");
                    }

                    return true;
                });
            }
        }

        /// <summary>
        /// Convert a normal string to SecureString
        /// </summary>
        /// <param name="inputString">The string that should be content of secure string</param>
        /// <returns>A string which is considered secure</returns>
        public static SecureString ToSecureString(string inputString)
        {
            SecureString secureString = new();
            foreach (char character in inputString)
            {
                secureString.AppendChar(character);
            }
            return secureString;
        }

        /// <summary>
        /// Process a secure string for a given function and clear bytes afterwards
        /// </summary>
        /// <typeparam name="T">Generic type of return function</typeparam>
        /// <param name="secureString">A secure string</param>
        /// <param name="func">The function that the secure string should be applied to</param>
        /// <returns>The result of the applied func</returns>
        public static T ProcessSecureString<T>(SecureString secureString, Func<byte[], T> func)
        {
            byte[] stringBytes = null;
            try
            {
                // FillBytes allocates or fills the buffer referenced by stringBytes; if it throws,
                // the finally block still runs with whatever the reference holds.
                secureString.FillBytes(ref stringBytes);
                // The func must not keep the array, since it is zeroed as soon as this method
                // returns.
                return func(stringBytes);
            }
            catch
            {
                throw;
            }
            finally
            {
                // (!) Clear sensitive memory
                Array.Clear(stringBytes);
            }
        }

        /// <summary>
        /// Process a secure string for a given function and clear bytes afterwards
        /// </summary>
        /// <param name="secureString">A secure string</param>
        /// <param name="func">The function that the secure string should be applied to</param>
        public static void ProcessSecureString(SecureString secureString, Action<byte[]> func)
        {
            byte[] stringBytes = null;
            try
            {
                secureString.FillBytes(ref stringBytes);
                func(stringBytes);
            }
            catch (Exception)
            {
                throw;
            }
            finally
            {
                // (!) Clear sensitive memory
                Array.Clear(stringBytes);
            }
        }

        /// <summary>
        /// Generates a new secure string and populates it with <see cref="RandomNumberGenerator"/>. Includes all printable ASCI (<see cref="char"/> of 33 - 126) characters, which includes a-z, A-Z, and special characters. Whitespace is not included.
        /// </summary>
        /// <param name="length">The length of the resulting secure string</param>
        /// <returns>The new generated string</returns>
        /// <exception cref="ArgumentException">If the parameter length of string isn't a non-negative and non-zero number</exception>
        public static SecureString GenerateRandomSecureString(int length)
        {
            // Zero and negative lengths are rejected, so the result is never empty.
            if (length <= 0)
            {
                throw new ArgumentException("Length must be greater then zero");
            }
            SecureString newSecureString = new();
            for (int i = 0; i < length; i++)
            {
                // GetInt32 excludes its upper bound, so the characters drawn range from 33 to 125
                // and '~' (126) never appears.
                newSecureString.AppendChar((char)RandomNumberGenerator.GetInt32(33, 126));
            }
            return newSecureString;
        }
    }
}
