/*
 * Serializes and deserializes objects with System.Text.Json using the options from
 * GetSerializerOptions, so FromJson and ToJson agree on name matching, null handling and enum
 * format. IsJsonValid only checks that text parses as JSON.
 */
using System;
using System.Text.Json;
using System.Text.Json.Serialization;
using static ObvaTro.DUA.Common.Api.RestAPIConstants;

namespace ObvaTro.DUA.Common.Api
{
    public static class JsonExtensions
    {
        public static T FromJson<T>(this string text)
        {
            return JsonSerializer.Deserialize<T>(text, GetSerializerOptions());
        }

        public static string ToJson(this object obj)
        {
            return JsonSerializer.Serialize(obj, GetSerializerOptions());
        }

        /// <summary>
        /// Returns true when the text parses as JSON. On any exception, including null input, it
        /// returns false and puts the exception message in errorMessage, which stays null on
        /// success.
        /// </summary>
        public static bool IsJsonValid(this string text, out string errorMessage)
        {
            errorMessage = null;
            try
            {
                using (var doc = JsonDocument.Parse(text))
                    return doc != null;
            }
            catch (Exception ex)
            {
                errorMessage = ex.Message;
            }

            return false;
        }

        /// <summary>
        /// Builds a new options object on every call. Nulls are left out when writing, property
        /// names match regardless of case when reading, and enums travel as their names, e.g.
        /// LocalSystem.
        /// </summary>
        public static JsonSerializerOptions GetSerializerOptions()
        {
            return new JsonSerializerOptions
            {
                DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
                PropertyNameCaseInsensitive = true,
                Converters =
                {
                    new JsonStringEnumConverter()
                }
            };
        }
    }
}
