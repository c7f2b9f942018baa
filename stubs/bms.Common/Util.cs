// Replacement for the maker's bms.Common.Util, .Component and .Configuration helpers (not to be had
// here): only the members the wizard calls, written from its callers.
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using System.Xml.Serialization;
using bms.Common.Configuration;

namespace bms.Common.Component
{
    public class AsyncWorker
    {
        /// <summary>Runs the work on a background thread.</summary>
        protected void DoWorker(ParameterizedThreadStart threadStart)
        {
            new Thread(threadStart) { IsBackground = true }.Start(null);
        }
    }
}

namespace bms.Common.Util
{
    public static class StringUtil
    {
        public static bool AllowSpecialCharsWhenGenerate = true;

        /// <summary>Random account text: letters and digits, and special characters when allowed.</summary>
        public static string Generate()
        {
            string chars = "ABCDEFGHJKLMNPQRSTUVWXYZabcdefghijkmnopqrstuvwxyz23456789" + (AllowSpecialCharsWhenGenerate ? "!@#$%^&*" : "");
            byte[] random = new byte[16];
            using (RandomNumberGenerator rng = RandomNumberGenerator.Create()) rng.GetBytes(random);
            StringBuilder text = new StringBuilder();
            foreach (byte b in random) text.Append(chars[b % chars.Length]);
            return text.ToString();
        }
    }

    public static class CommonUtil
    {
        public static T GetObjTranNull<T>(object value)
        {
            return value == null || value is DBNull ? default(T) : (T)Convert.ChangeType(value, typeof(T));
        }

        public static T JsonDeserialize<T>(string json)
        {
            return new JavaScriptSerializer().Deserialize<T>(json);
        }

        public static string CalculateMD5Hash(string text)
        {
            using (MD5 md5 = MD5.Create())
                return BitConverter.ToString(md5.ComputeHash(Encoding.UTF8.GetBytes(text))).Replace("-", "");
        }
    }

    public static class SerializeHelper
    {
        public static T DeSerilizeObjectByXMLString<T>(string xml)
        {
            using (StringReader reader = new StringReader(xml))
                return (T)new XmlSerializer(typeof(T)).Deserialize(reader);
        }
    }

    /// <summary>Encoding and the installed key files (akey.txt, kp.json in the installation's Bin folder).</summary>
    public static class EncryptUtil
    {
        private static byte[] aesKey;

        internal static string KeyFile(string name)
        {
            string install = Path.GetDirectoryName(AppDomain.CurrentDomain.BaseDirectory.TrimEnd('\\', '/'));
            return Path.Combine(install, "Bin", name);
        }

        public static string SafeEncode(string text)
        {
            return string.IsNullOrEmpty(text) ? "" : Convert.ToBase64String(Encoding.UTF8.GetBytes(text));
        }

        public static string SafeDecode(string base64)
        {
            return string.IsNullOrEmpty(base64) ? "" : Encoding.UTF8.GetString(Convert.FromBase64String(base64));
        }

        /// <summary>Whether the installed file's encoded MD5 is the one given.</summary>
        private static bool IsSameKey(string name, string encodedHash)
        {
            string text = File.Exists(KeyFile(name)) ? File.ReadAllText(KeyFile(name)) : "";
            return SafeEncode(string.IsNullOrWhiteSpace(text) ? "" : CommonUtil.CalculateMD5Hash(text)) == encodedHash;
        }

        public static bool IsSameAKey(string encodedHash) { return IsSameKey("akey.txt", encodedHash); }

        public static bool IsSameRKey(string encodedHash) { return IsSameKey("kp.json", encodedHash); }

        /// <summary>Loads the AES key (base64 in akey.txt); force reloads it.</summary>
        public static void InitAES(bool force)
        {
            if ((aesKey == null || force) && File.Exists(KeyFile("akey.txt")))
                aesKey = Convert.FromBase64String(File.ReadAllText(KeyFile("akey.txt")).Trim());
        }

        /// <summary>Decrypts base64 RSA text with the private key of kp.json; empty text stays empty.</summary>
        public static string SafeRSADecode(string cipher)
        {
            if (string.IsNullOrEmpty(cipher)) return cipher;
            if (DPKeyProvider.Instance.Rsa == null) DPKeyProvider.Instance.Init();
            return Encoding.UTF8.GetString(DPKeyProvider.Instance.Rsa.Decrypt(Convert.FromBase64String(cipher), false));
        }
    }
}

namespace bms.Common.Configuration
{
    /// <summary>Holds the RSA key pair of the installed kp.json ({"PrivateKey": "&lt;RSAKeyValue&gt;..."}).</summary>
    public class DPKeyProvider
    {
        public static readonly DPKeyProvider Instance = new DPKeyProvider();

        public RSACryptoServiceProvider Rsa { get; private set; }

        public void Init()
        {
            Dictionary<string, string> kp = bms.Common.Util.CommonUtil.JsonDeserialize<Dictionary<string, string>>(
                File.ReadAllText(bms.Common.Util.EncryptUtil.KeyFile("kp.json")));
            RSACryptoServiceProvider rsa = new RSACryptoServiceProvider();
            rsa.FromXmlString(kp["PrivateKey"]);
            Rsa = rsa;
        }
    }
}
