using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;

namespace Belveza.Security
{
    public class PasswordGenerator
    {
        private const string Digits = "0123456789";
        private const string UpperCaseLetters = "ABCDEFGHIJKLMNOPQRSTUVWXYZ";
        private const string LowerCaseLetters = "abcdefghijklmnopqrstuvwxyz";
        private const string DefaultSpecialCharacters = "!#$%&*+-=?@_";

        private bool useUpperCase;
        private bool useLowerCase;
        private bool useComplex;

        public PasswordGenerator(int? minimum, int? maximum, bool upperCase, bool lowerCase, bool complex, string specialCharacters)
        {
            Minimum = minimum ?? 12;
            Maximum = maximum ?? Math.Max(Minimum, 16);
            useUpperCase = upperCase;
            useLowerCase = lowerCase;
            useComplex = complex;
            SpecialCharacters = string.IsNullOrEmpty(specialCharacters) ? DefaultSpecialCharacters : specialCharacters;
        }

        public int Minimum { get; set; }

        public int Maximum { get; set; }

        public string SpecialCharacters { get; set; }

        public static PasswordGenerator StrongPassword(int length)
        {
            return new PasswordGenerator(length, length, true, true, true, null);
        }

        public PasswordGenerator Complex(bool complex)
        {
            useComplex = complex;
            return this;
        }

        public PasswordGenerator UpperCase(bool upperCase)
        {
            useUpperCase = upperCase;
            return this;
        }

        public PasswordGenerator LowerCase(bool lowerCase)
        {
            useLowerCase = lowerCase;
            return this;
        }

        /// <summary>
        /// A password of Minimum to Maximum characters (Minimum where Maximum is lower) with at least one character of each class that is on.
        /// </summary>
        public string Generate()
        {
            List<string> classes = new List<string> { Digits };
            if (useUpperCase)
                classes.Add(UpperCaseLetters);
            if (useLowerCase)
                classes.Add(LowerCaseLetters);
            if (useComplex)
                classes.Add(SpecialCharacters);
            string allCharacters = string.Concat(classes);

            using (RandomNumberGenerator random = RandomNumberGenerator.Create())
            {
                int length = Math.Max(Minimum + Next(random, Math.Max(Maximum - Minimum, 0) + 1), classes.Count);
                List<char> password = classes.Select(characters => characters[Next(random, characters.Length)]).ToList();
                while (password.Count < length)
                {
                    password.Add(allCharacters[Next(random, allCharacters.Length)]);
                }
                for (int i = password.Count - 1; i > 0; i--)
                {
                    int j = Next(random, i + 1);
                    char swap = password[i];
                    password[i] = password[j];
                    password[j] = swap;
                }
                return new string(password.ToArray());
            }
        }

        private static int Next(RandomNumberGenerator random, int exclusiveMaximum)
        {
            byte[] bytes = new byte[4];
            uint limit = uint.MaxValue - uint.MaxValue % (uint)exclusiveMaximum;
            uint value;
            do
            {
                random.GetBytes(bytes);
                value = BitConverter.ToUInt32(bytes, 0);
            }
            while (value >= limit);
            return (int)(value % (uint)exclusiveMaximum);
        }
    }
}
