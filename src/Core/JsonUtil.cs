using System;
using System.IO;
using System.Web.Script.Serialization;

namespace AspisGuard.Core {
    /// <summary>JSON reading and atomic writing with JavaScriptSerializer.</summary>
    public static class JsonUtil {
        private static JavaScriptSerializer NewSerializer() {
            // Raised from the 2 MB default so a large definitions file still loads.
            return new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
        }

        public static T Deserialize<T>(string json) {
            return NewSerializer().Deserialize<T>(json);
        }

        /// <summary>Reads path as T; a missing, unreadable or null file gives a new T, and a read error is logged.</summary>
        public static T LoadOrNew<T>(string path, string failure) where T : class, new() {
            try {
                if (File.Exists(path)) {
                    T value = Deserialize<T>(File.ReadAllText(path));
                    if (value != null) return value;
                }
            } catch (Exception ex) { Log.Error(failure, ex); }
            return new T();
        }

        /// <summary>Writes a temporary file beside the target, then replaces the target with it.</summary>
        public static void SaveAtomic(string path, object value) {
            string temp = path + ".tmp";
            File.WriteAllText(temp, NewSerializer().Serialize(value));
            if (File.Exists(path)) File.Replace(temp, path, null);
            else File.Move(temp, path);
        }
    }
}
