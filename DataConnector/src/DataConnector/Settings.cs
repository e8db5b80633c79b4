/*
 * Persists application settings to config.xml with XmlSerializer while keeping the Device out of
 * plain text. Save serializes the device on its own, AES-encrypts it with app_id as the key and
 * stores the Base64 result in the public device_string field. Load deserializes the file and then
 * calls DecryptDevice to rebuild the private device field. Load also fills the static localisation
 * table that STR reads, so it must run before STR is used. Replacing the device goes through
 * SetDevice, which needs a password whose MD5 digest matches app_id.
 */
using System;
using System.IO;
using System.Text;
using System.Xml;
using System.Xml.Serialization;
using System.Security.Cryptography;
using System.Collections.Generic;
using System.IO.Ports;

namespace DataConnector
{
    public class Settings
    {
        /// <summary>
        /// Base64 of a 16-byte random IV followed by the AES-CBC ciphertext of the Device XML;
        /// written by Save and read by DecryptDevice.
        /// </summary>
        public string device_string;

        /// <summary>
        /// 16 bytes that serve both as the AES key in Save and DecryptDevice and as the expected
        /// MD5 digest in CheckPwd.
        /// </summary>
        private static byte[] app_id = new byte[] { 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 };

        private Device device = null;
        private Connection connection = new Connection();
        private Environment environment = new Environment();
        /// <summary>
        /// Maps a string ID to {text, tooltip}. It is null until Load runs, so calling STR before
        /// Load throws.
        /// </summary>
        private static Dictionary<string, string[]> strings;

        /// <summary>
        /// Кол-во знаков после запятой (сверх округления до ближайших 0.5 от физической точности) (0-2)
        /// </summary>
        public int AdditionalRoundDigits { get; set; }

        public Connection Connection
        {
            get
            {
                return connection;
            }
            set
            {
                connection = value;
            }
        }

        public Environment Environment
        {
            get
            {
                return environment;
            }
            set
            {
                environment = value;
            }
        }

        /// <summary>
        /// Unlike a plain new Settings(), this gives a non-null, empty Device.
        /// </summary>
        public static Settings GetDefault()
        {
            Settings s = new Settings();
            s.device = new Device();
            return s;
        }

        public static Settings Load()
        {
            try
            {
                // LoadStrings runs first so that STR can resolve the error messages logged below.
                strings = LoadStrings();
            }
            catch (Exception ex)
            {
                Log.Logger.Log("Failed to load strings.xml: " + ex.Message);
            }

            try
            {
                XmlSerializer serializer = new XmlSerializer(typeof(Settings));
                using (FileStream stream = new FileStream("config.xml", FileMode.Open))
                {
                    Settings s = (Settings)serializer.Deserialize(stream);
                    // device_string is restored as a public field by deserialization; decrypting
                    // it here rebuilds the private device. Any decryption or XML failure falls
                    // into the catch below and leads to the defaults.
                    s.DecryptDevice();
                    return s;
                }
            }
            catch (Exception ex)
            {
                Log.Logger.Log(STR("no_config_file") + ": " + ex.Message);
            }

            // Defaults are written to disk only when config.xml does not exist, so an unreadable
            // existing file is left in place.
            Settings s1 = GetDefault();
            if (!File.Exists("config.xml"))
                s1.Save();

            return s1;
        }

        /// <summary>
        /// Reads each string element's ID attribute and its text and tooltip children. A duplicate
        /// ID keeps its first entry, a missing child leaves "" in that slot, and any error stops
        /// the scan and returns the entries gathered so far.
        /// </summary>
        private static Dictionary<string, string[]> LoadStrings()
        {
            Dictionary<string, string[]> lines = new Dictionary<string, string[]>();

            try
            {
                XmlDocument doc = new XmlDocument();
                doc.Load("strings.xml");

                XmlNodeList xNodeList = doc.GetElementsByTagName("string");
                foreach (XmlNode node in xNodeList)
                {
                    string id = node.Attributes["ID"].Value;
                    if (!lines.ContainsKey(id))
                    {
                        string[] arr = new string[2] { "", "" };

                        foreach (XmlNode childNode in node.ChildNodes)
                        {
                            if (childNode.Name == "text")
                                arr[0] = childNode.InnerText;
                            else if (childNode.Name == "tooltip")
                                arr[1] = childNode.InnerText;
                        }
                        lines.Add(id, arr);
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Logger.Log("Не удалось загрузить файл локализации strings.xml: " + ex.Message);
            }

            return lines;
        }

        public bool Save()
        {
            // Loads are sorted by number in place, so the in-memory list order changes as well.
            device?.loads.Sort(delegate(Load x, Load y)
            {
                return x.number.CompareTo(y.number);
            });

            try
            {
                XmlSerializer serializerSettings = new XmlSerializer(typeof(Settings));
                XmlSerializer serializerDevice = new XmlSerializer(typeof(Device));
                using (FileStream stream = new FileStream("config.xml", FileMode.Create))
                using (MemoryStream memStream = new MemoryStream())
                {

                    if (device != null)
                    {
                        // customLoads are detached during serialization, which leaves them out of
                        // the encrypted device data, and are then put back.
                        List<Load> tmp = device.customLoads;
                        device.customLoads = null;

                        serializerDevice.Serialize(memStream, device);

                        device.customLoads = tmp;

                        byte[] src = memStream.ToArray();

                        using (Aes encryptor = Aes.Create())
                        {
                            // The plaintext has already been copied into src, so the same stream
                            // is emptied and reused for the IV plus the ciphertext.
                            memStream.SetLength(0);

                            encryptor.Key = app_id;
                            // A fresh random IV on each save means device_string changes even when
                            // the device does not. The IV is stored in the clear ahead of the
                            // ciphertext so DecryptDevice can read it back.
                            encryptor.GenerateIV();
                            encryptor.Mode = CipherMode.CBC;

                            memStream.Write(encryptor.IV, 0, encryptor.IV.Length);

                            using (CryptoStream cs = new CryptoStream(memStream, encryptor.CreateEncryptor(), CryptoStreamMode.Write))
                            {
                                cs.Write(src, 0, src.Length);
                                cs.FlushFinalBlock();

                                // Read after FlushFinalBlock has written the last padded block and
                                // before the CryptoStream is disposed, since disposing it also
                                // closes memStream.
                                byte[] destination = memStream.ToArray();
                                device_string = Convert.ToBase64String(destination);
                            }

                        }
                    }

                    // Serialized last so the updated device_string goes into the file; with a null
                    // device, the previous device_string is written unchanged.
                    serializerSettings.Serialize(stream, this);
                }

                return true;
            }
            catch (Exception ex)
            {
                // Any failure is logged and reported as false instead of being thrown.
                Log.Logger.Log(STR("unable_save_config") + ": " + ex.Message);
                return false;
            }
        }

        public void DecryptDevice()
        {
            // Without a device_string, the device field stays as it was.
            if (device_string == null)
                return;

            byte[] src = Convert.FromBase64String(device_string);

            using (Aes encryptor = Aes.Create())
            {
                encryptor.Key = app_id;

                byte[] iv = new byte[16];
                // The first 16 bytes are the IV and the rest is ciphertext; a wrong key or altered
                // data throws from FlushFinalBlock or from the deserializer.
                Array.Copy(src, iv, 16);
                encryptor.IV = iv;
                encryptor.Mode = CipherMode.CBC;

                ICryptoTransform cryptor = encryptor.CreateDecryptor();

                using (MemoryStream ms = new MemoryStream())
                {
                    using (CryptoStream cs = new CryptoStream(ms, cryptor, CryptoStreamMode.Write))
                    {
                        cs.Write(src, 16, src.Length - 16);
                        cs.FlushFinalBlock();

                        // Rewinds to the start of the decrypted XML so it can be deserialized from
                        // there.
                        ms.Seek(0, SeekOrigin.Begin);

                        XmlSerializer serializer = new XmlSerializer(typeof(Device));
                        device = (Device)serializer.Deserialize(XmlReader.Create(ms));
                    }
                }
            }
        }

        /// <summary>
        /// Hashes the UTF-32 bytes of pwd with MD5 and returns true only when all 16 bytes equal
        /// app_id; a null pwd throws.
        /// </summary>
        public bool CheckPwd(string pwd)
        {
            using (MD5 md5 = MD5.Create())
            {
                byte[] hash = md5.ComputeHash(Encoding.UTF32.GetBytes(pwd));

                for (int i = 0; i < hash.Length; i++)
                {
                    if (hash[i] != app_id[i])
                        return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Replaces the device only after CheckPwd passes; with a wrong password the current device
        /// is kept and false is returned.
        /// </summary>
        public bool SetDevice(Device newDevice, string password)
        {
            if (!CheckPwd(password))
                return false;

            device = newDevice;

            return true;
        }

        /// <summary>
        /// Returns the stored instance itself, so changes the caller makes show up in the next
        /// Save.
        /// </summary>
        public Device GetDevice()
        {
            return device;
        }

        /// <summary>
        /// Returns the text (index 0) or the tooltip (index 1) for id, or "text_not_found" for an
        /// unknown id.
        /// </summary>
        public static string STR(string id, bool isTooltip = false)
        {
            string[] val = null;
            if (strings.TryGetValue(id, out val))
                return val[isTooltip ? 1 : 0];
            else
                return "text_not_found";
        }

        /// <summary>
        /// Returns an empty array instead of throwing when port enumeration fails.
        /// </summary>
        public static string[] GetPortList()
        {
                try
                {
                    return SerialPort.GetPortNames();
                }
                catch (Exception ex)
                {
                    Log.Logger.Log(STR("serial_ports_not_found") + ": " + ex.Message);
                    return new string[0];
                }
        }

        /// <summary>
        /// Copies connection, environment and device through their own Clone methods, with a null
        /// device staying null; the static string table is shared, not copied.
        /// </summary>
        public Settings Clone()
        {
            return new Settings()
            {
                connection = this.connection.Clone(),
                device = this.device?.Clone(),
                device_string = this.device_string,
                environment = this.environment.Clone(),
                AdditionalRoundDigits = this.AdditionalRoundDigits
            };
        }
    }
}
