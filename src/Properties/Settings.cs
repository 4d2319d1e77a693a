/*
 * Keeps the user's key, the custom proxy host, port and credentials, and the upload address in the
 * user scope of ApplicationSettingsBase. That base class loads them on first access and writes
 * them only when Save() is called. Each property reads and writes the base indexer under a name
 * that must match the property's own name. Each assignment raises PropertyChanged, and the
 * program's key logging hangs on that event.
 */
using System.Configuration;

namespace RenviRen.Properties {
    /// <summary>
    /// The user's settings, kept between starts; Default is the one instance that the program uses.
    /// </summary>
    internal sealed class Settings : ApplicationSettingsBase {
        /// <summary>
        /// The static initialiser makes this once per AppDomain. Synchronized puts a lock around
        /// the wrapper's access, so the UI and worker threads can share one instance.
        /// </summary>
        private static Settings defaultInstance = (Settings)Synchronized(new Settings());

        public static Settings Default {
            get {
                return defaultInstance;
            }
        }

        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string UserKey {
            get {
                // The cast holds because the indexer returns the value already converted to the
                // property's type.
                return (string)this["UserKey"];
            }
            set {
                this["UserKey"] = value;
            }
        }

        [UserScopedSetting]
        [DefaultSettingValue("False")]
        public bool ProxyCustom {
            get {
                return (bool)this["ProxyCustom"];
            }
            set {
                this["ProxyCustom"] = value;
            }
        }

        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string ProxyHost {
            get {
                return (string)this["ProxyHost"];
            }
            set {
                this["ProxyHost"] = value;
            }
        }

        [UserScopedSetting]
        [DefaultSettingValue("0")]
        public int ProxyPort {
            get {
                // This is an unboxing cast, so the stored value must be an int; the default "0"
                // becomes 0.
                return (int)this["ProxyPort"];
            }
            set {
                this["ProxyPort"] = value;
            }
        }

        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string ProxyUsername {
            get {
                return (string)this["ProxyUsername"];
            }
            set {
                this["ProxyUsername"] = value;
            }
        }

        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string ProxyPassword {
            get {
                return (string)this["ProxyPassword"];
            }
            set {
                this["ProxyPassword"] = value;
            }
        }

        [UserScopedSetting]
        [DefaultSettingValue("http://localhost:8085/upload")]
        public string UploadURL {
            get {
                return (string)this["UploadURL"];
            }
            set {
                this["UploadURL"] = value;
            }
        }
    }
}
