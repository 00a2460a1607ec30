/*
 * Matches text to enum member names, trimmed and case-insensitive: ParseEnum returns a fallback
 * when nothing matches, and TryParseEnum reports success in its return value.
 */
using System;

namespace DRARORO.ALM.CredentialManager.Internal.Helpers
{

    internal class EnumHelper
    {
        public static T ParseEnum<T>(string value, T defaultValue) where T : struct, IConvertible
        {
            if (!typeof(T).IsEnum)
            {
                throw new ArgumentException("T must be an enumerated type");
            }

            if (String.IsNullOrEmpty(value))
            {
                return defaultValue;
            }

            value = value.Trim().ToLower();
            // Only names are compared, so numeric text such as "2" never matches; aliases sharing
            // one value, such as None and Default, render a single name through ToString, so only
            // that alias can match.
            foreach (T enumValue in Enum.GetValues(typeof(T)))
            {
                if (enumValue.ToString().ToLower().Equals(value))
                {
                    return enumValue;
                }
            }

            return defaultValue;
        }

        public static bool TryParseEnum<T>(string value, out T result) where T : struct, IConvertible
        {
            result = default(T);
            if (!typeof(T).IsEnum)
            {
                throw new ArgumentException("T must be an enumerated type");
            }

            // Unlike ParseEnum, a null value throws here, since Trim runs without a check.
            value = value.Trim().ToLower();
            foreach (T enumValue in Enum.GetValues(typeof(T)))
            {
                if (enumValue.ToString().ToLower().Equals(value))
                {
                    result = enumValue;
                    return true;
                }
            }

            return false;
        }
    }
}
