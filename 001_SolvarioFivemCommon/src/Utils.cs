/*
 * Provides extension helpers for typed dictionary lookups and JSON conversion, plus a generic
 * clamp.
 */
using System;
using System.Collections.Generic;

namespace Solvario.Fivem.Common {
    public static class Utils {

        /// <summary>
        /// Returns the stored value only when the key exists and the value is a T; a null stored
        /// value or a boxed int read as long both fall back to defaultVal.
        /// </summary>
        public static T GetValue<T>(this IDictionary<string, object> dict, string key, T defaultVal) {
            if (dict.ContainsKey(key)) {
                object val = dict[key];
                if (val is T) {
                    return (T) val;
                }
            }
            return defaultVal;
        }

        /// <summary>
        /// Extension form of Json.Parse.
        /// </summary>
        public static T Parse<T>(this string json) where T : class {
            return Json.Parse<T>(json);
        }

        /// <summary>
        /// Extension form of Json.Stringify.
        /// </summary>
        public static string Stringify(this object data) {
            return Json.Stringify(data);
        }

        /// <summary>
        /// Min is checked before Max, so Clamp(15, 0, 10) returns 10 and Clamp(5, 10, 0) returns
        /// 10, because 5 is below Min.
        /// </summary>
        public static T Clamp<T>(T In, T Min, T Max) where T : IComparable<T> {
            if (In.CompareTo(Min) < 0) {
                return Min;
            }
            if (In.CompareTo(Max) > 0) {
                return Max;
            }
            return In;
        }

    }
}
