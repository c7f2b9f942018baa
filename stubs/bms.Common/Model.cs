// Replacement for the maker's bms.Common.Model library (not to be had here): the data classes the
// wizard reads and writes, with only the members its code uses.
using System;
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;
using System.ServiceModel.Security;
using System.Xml.Serialization;

namespace bms.Common.Model
{
    public enum ApplicationAuth { Forms, Basic, WIN, WINNLB, AD, LDAP, IIS, CAC, SAML }

    public enum LicenseStatus { NotFound, Invalid, Expired, Valid }

    public class SAMLConfig
    {
        public bool SAMLEnabled { get; set; }
        public string IdPMetadata { get; set; }
        public string Issuer { get; set; }
        public string SingleSignOnDestination { get; set; }
        public string SingleLogoutDestination { get; set; }
        public string IdpSingleSignOnServiceLocation { get; set; }
        public string InternalUser { get; set; }
        public string InternalUserPassword { get; set; }
        public string SigningCertificateFile { get; set; }
        public string SigningCertificatePassword { get; set; }
        public string SignatureAlgorithm { get; set; }
        public X509CertificateValidationMode CertificateValidationMode { get; set; }
        public X509RevocationMode RevocationMode { get; set; }
    }

    /// <summary>Named values of one record; a missing key reads as "".</summary>
    public class DataItem : Dictionary<string, object>
    {
        public string GetStrValueByKey(string key)
        {
            object value;
            return TryGetValue(key, out value) ? Convert.ToString(value) : "";
        }
    }

    /// <summary>The directory the User Console signs in against, and its authentication mode.</summary>
    public class LDAPConfig
    {
        public ApplicationAuth UserAuthentication { get; set; }
        public string URL { get; set; }
        public int Port { get; set; }
        public bool IsSSL { get; set; }
        public string BaseDN { get; set; }
        public string UserName { get; set; }
        public string Password { get; set; }
        [XmlIgnore]
        public List<string[]> ChangedGroupRoleMap { get; set; }
        /// <summary>Whether the directory's root CA certificate was imported.</summary>
        [XmlIgnore]
        public bool? IsCertificateSucceed { get; set; }
    }

    public class CACConfig
    {
        public string Thumprint1 { get; set; }
        public string Thumprint2 { get; set; }
        public string Thumprint3 { get; set; }
        public string CertificateContent { get; set; }
        public string UserAttribute { get; set; }
        public string UserName { get; set; }
    }

    public class GroupRoleMap
    {
        public string GroupName { get; set; }
        public string AuthName { get; set; }
    }

    /// <summary>What the Data Platform hands on: its publish database, directory and CAC settings.</summary>
    public class SecuritySetting
    {
        public LDAPConfig LDAP { get; set; }
        public DBConnectionBase Publish_DBConnection { get; set; }
        public CACConfig CAC { get; set; }
    }

    public class ValueItem
    {
        [XmlAttribute]
        public string Key { get; set; }
        [XmlAttribute]
        public string Value { get; set; }
    }

    /// <summary>A list of key/value pairs that XmlSerializer can carry.</summary>
    [XmlRoot("ValueDict")]
    public class ValueDict : List<ValueItem>
    {
        public T GetDictVal<T>(string key)
        {
            ValueItem item = Find(i => i.Key == key);
            return item == null ? default(T) : (T)Convert.ChangeType(item.Value, typeof(T));
        }
    }
}
