/*
 * Wraps Newtonsoft.Json with null-safe helpers that never throw and ignore reference loops, so an
 * object that refers back to itself is skipped rather than raising an error.
 */
using Newtonsoft.Json;
using System;

namespace Solvario.Fivem.Common {
    public static class Json {

        /// <summary>
        /// Returns null for null, empty or whitespace input, and also returns null when
        /// deserialization throws for any reason.
        /// </summary>
        public static T Parse<T>(string json) where T : class {
            if (string.IsNullOrWhiteSpace(json)) {
                return null;
            }
            try {
                JsonSerializerSettings settings = new JsonSerializerSettings {
                    ReferenceLoopHandling = ReferenceLoopHandling.Ignore
                };
                return JsonConvert.DeserializeObject<T>(json, settings);
            } catch (Exception) {
            }
            return default(T);
        }

        /// <summary>
        /// For value types a failure yields default(T), so a bad input cannot be told apart from a
        /// genuine all-default value.
        /// </summary>
        public static T ParseStruct<T>(string json) where T : struct {
            if (string.IsNullOrWhiteSpace(json)) {
                return default(T);
            }
            try {
                JsonSerializerSettings settings = new JsonSerializerSettings {
                    ReferenceLoopHandling = ReferenceLoopHandling.Ignore
                };
                return JsonConvert.DeserializeObject<T>(json, settings);
            } catch (Exception) {
            }
            return default(T);
        }

        /// <summary>
        /// Null input gives null, and a serialization failure also gives null instead of an
        /// exception.
        /// </summary>
        public static string Stringify(object data) {
            if (data == null) {
                return null;
            }
            try {
                JsonSerializerSettings settings = new JsonSerializerSettings {
                    ReferenceLoopHandling = ReferenceLoopHandling.Ignore
                };

                return JsonConvert.SerializeObject(data, settings);
            } catch (Exception) {
            }
            return null;
        }

    }
}
