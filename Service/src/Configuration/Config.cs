/*
 * Holds the service's persisted settings and round-trips them through an XML file beside the
 * executable. Load returns an in-memory default object when no file exists and deserializes the
 * file otherwise. On any load failure it deletes the file and calls itself again, so a file that
 * cannot be read is replaced by defaults. Save writes the whole object back over the file. The
 * nested classes map their properties to named XML elements, and equality and hashing cover only
 * the identity fields set at registration and pairing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;

namespace Service.Configuration
{
    /// <summary>
    /// XmlSerializer writes these top-level properties as elements named after the properties, so
    /// renaming one makes existing files lose that value on the next load. The type also relies on
    /// the implicit public parameterless constructor that XmlSerializer needs.
    /// </summary>
    public class Config
    {
        public String AppID { get; set; }
        public String Token { get; set; }
        public String ServerPublicKey { get; set; }
        public Device PairedDevice { get; set; }
        public OnBehalfeRegisteration OBR { get; set; }
        public String BaseUrlAddress { get; set; }
        public String IdmpServerAddress { get; set; }
        public String SkmServerAddress { get; set; }
        public ServerApi.ServerType ServerType { get; set; }
        public ProxyConfig Proxy { get; set; }
        /// <summary>
        /// Nullable: a file without this element loads as null, which the service's status checks
        /// do not treat as Enabled. A file-less default starts as Enabled.
        /// </summary>
        public DriverStatusType? DriverStatus { get; set; }
        public UserInteractionMonitoring UserInteractionMonitoringSettings { get; set; }
        public String AppVersion { get; set; }
        public String PCName { get; set; }

        [Serializable]
        public class OnBehalfeRegisteration
        {
            [XmlElement("AccessToken")]
            public String AccessToken { get; set; }

            [XmlElement("RefreshToken")]
            public String RefreshToken { get; set; }

            [XmlElement("UserName")]
            public String UserName { get; set; }

            /// <summary>
            /// The property is stored under a different element name, LastRefreshTime, so files
            /// written earlier keep loading only while this attribute stays as it is.
            /// </summary>
            [XmlElement("LastRefreshTime")]
            public DateTime ActivatedAt { get; set; }
        }

        [Serializable]
        public class Device
        {

            [XmlElement("DeviceID")]
            public String DeviceID { get; set; }

            [XmlElement("Model")]
            public String Model { get; set; }

            /// <summary>
            /// Stored as PairedTime rather than the property name; keep the attribute when renaming
            /// the property.
            /// </summary>
            [XmlElement("PairedTime")]
            public DateTime PairedAt { get; set; }

            [XmlElement("Name")]
            public string Name { get; set; }
        }

        [Serializable]
        public class ProxyConfig
        {
            /// <summary>
            /// Stored under the element Mode, and XmlSerializer writes the enum by member name,
            /// System or Manual, so renaming a member breaks existing files.
            /// </summary>
            [XmlElement("Mode")]
            public ProxySource Source { get; set; }
            [XmlElement("Host")]
            public String Host { get; set; }
            /// <summary>
            /// The port is kept as text and is not validated here.
            /// </summary>
            [XmlElement("Port")]
            public String Port { get; set; }
            [XmlElement("Username")]
            public String Username { get; set; }
            [XmlElement("Password")]
            public String Password { get; set; }
        }

        [Serializable]
        public class UserInteractionMonitoring
        {
            [XmlElement("Status")]
            public UserInteractionMonitoringStastus Status { get; set; }

            [XmlElement("MaxAllowedUserIdleTime")]
            public uint MaxAllowedUserIdleTime { get; set; }
        }

        public enum ProxySource
        {
            System = 0,
            Manual = 1
        }

        /// <summary>
        /// The two suspended values remember which mode the driver was in before it was suspended,
        /// so it can be put back later.
        /// </summary>
        public enum DriverStatusType
        {
            Disabled = 0,
            Enabled = 1,
            SuspendedInEnableMode = 2,
            SuspendedInDisableMode = 3
        }

        public enum UserInteractionMonitoringStastus
        {
            Disabled = 0,
            Enabled = 1
        }

        /// <summary>
        /// Without a file the defaults are returned but not written; a later Save creates the file.
        /// </summary>
        public static Config Load()
        {
            try
            {
                if (!File.Exists(GetConfigFileLocation()))
                {
                    return new Config
                    {
                        AppID = "",
                        Token = "",
                        ServerPublicKey = "",
                        PairedDevice = null,
                        OBR = null,
                        Proxy = null,
                        DriverStatus = DriverStatusType.Enabled,
                        UserInteractionMonitoringSettings = null,
                        BaseUrlAddress = null,
                        IdmpServerAddress = null,
                        SkmServerAddress = null,
                        ServerType = ServerApi.ServerType.DefaultDaldaBexServer,
                        AppVersion = "3.1.10.1",
                        PCName = Environment.MachineName
                    };
                }

                XmlSerializer serializer = new XmlSerializer(typeof(Config));

                // FileShare.Read lets other readers open the file while it is deserialized, but
                // blocks writers for that time.
                using (FileStream fileStream = new FileStream(GetConfigFileLocation(),FileMode.Open,FileAccess.Read, FileShare.Read))
                {
#pragma warning disable CS8600, CS8603 // Converting null literal or possible null value to non-nullable type.
                    Config c = (Config)serializer.Deserialize(fileStream);
#pragma warning restore CS8600, CS8603 // Converting null literal or possible null value to non-nullable type.
                    fileStream.Close();
                    fileStream.Dispose();
                    return c;
                }
                
            }
            catch (Exception e)
            {
                // handle bad configuration
                Logger.Log.Error(String.Format("Failed to load the config file. Deleting the config file and recreating a new one. Error: {0}", e.Message));
                // After the delete, File.Exists is false, so the recursive call returns the
                // defaults. If Delete itself throws, that exception leaves Load because it is
                // raised inside the catch block.
                File.Delete(GetConfigFileLocation());
                return Load();
            }
        }

        public void Save()
        {
            // GetType serializes the runtime type of this instance.
            XmlSerializer serializer = new XmlSerializer(GetType());
            // This StreamWriter constructor creates the file or truncates an existing one, so the
            // previous contents are gone as soon as the writer opens.
            using (TextWriter writer = new StreamWriter(GetConfigFileLocation()))
            {
                serializer.Serialize(writer, this);
                writer.Close();
                writer.Dispose();
            }
        }

        /// <summary>
        /// Compares only the token, the AppID, the server public key, and references of the paired
        /// device and OBR. Other settings such as the driver status do not affect equality.
        /// </summary>
        public override bool Equals(Object obj)
        {
            if (obj == null)
            {
                return false;
            }

            Config oc = obj as Config;
            if (oc == null)
            {
                return false;
            }

            // The strings compare by value, but Device and OnBehalfeRegisteration do not override
            // equality, so those two compare by reference: two loads of the same file are not
            // equal when either is non-null.
            return (this.Token == oc.Token
                && this.ServerPublicKey == oc.ServerPublicKey
                && this.PairedDevice == oc.PairedDevice
                && this.OBR == oc.OBR
                && this.AppID == oc.AppID);
        }

        /// <summary>
        /// Hashes the fields that Equals compares.
        /// </summary>
        public override int GetHashCode()
        {
            // Each field's hash is folded in by multiplying and adding; overflow wraps in the
            // default unchecked context. EqualityComparer gives 0 for a null field, and the two
            // nested types hash by reference, matching Equals.
            int hashCode = -1191720835;
            hashCode = hashCode * -1521134295 + EqualityComparer<String>.Default.GetHashCode(AppID);
            hashCode = hashCode * -1521134295 + EqualityComparer<String>.Default.GetHashCode(Token);
            hashCode = hashCode * -1521134295 + EqualityComparer<String>.Default.GetHashCode(ServerPublicKey);
            hashCode = hashCode * -1521134295 + EqualityComparer<Device>.Default.GetHashCode(PairedDevice);
            hashCode = hashCode * -1521134295 + EqualityComparer<OnBehalfeRegisteration>.Default.GetHashCode(OBR);
            return hashCode;
        }

        public static String GetConfigFileLocation()
        {
            try
            {
                // The path is built by plain concatenation with a Windows separator after the
                // application's base directory.
                return AppDomain.CurrentDomain.BaseDirectory + "\\config.xml";
            }
            catch (Exception e)
            {
                Logger.Log.Warn("Failed to locate the assemply execution path. \nError: " + e.Message);
                // The bare name resolves against the process's current working directory.
                return "config.xml";
            }
        }
    }
}
