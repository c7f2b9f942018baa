// Replacement for the maker's directory helpers (bms.Common.Util), on a real LDAP client
// (System.DirectoryServices). Users are inetOrgPerson entries found by uid, cn or mail; groups are
// groupOfNames entries whose member values are user DNs.
using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.Linq;
using bms.Common.Model;

namespace bms.Common.Util
{
    public static class LDAPADUtil
    {
        // Mono's LDAP client can end the process when a connection closes (its reader thread meets the
        // closed stream), so the searchers and their connections stay open while the program runs.
        private static readonly List<DirectorySearcher> searchers = new List<DirectorySearcher>();

        private static List<string> Search(LDAPConfig ldap, string filter, string attribute, int limit)
        {
            // An empty password would bind anonymously: refuse it before binding.
            if (string.IsNullOrEmpty(ldap.Password)) throw new ArgumentException("The password of the LDAP account is empty.");
            string path = string.Format("LDAP://{0}:{1}/{2}", ldap.URL, ldap.Port, ldap.BaseDN);
            DirectoryEntry root = new DirectoryEntry(path, ldap.UserName, ldap.Password, ldap.IsSSL ? AuthenticationTypes.SecureSocketsLayer : AuthenticationTypes.None);
            DirectorySearcher searcher = new DirectorySearcher(root, filter, new[] { attribute }, SearchScope.Subtree);
            lock (searchers) searchers.Add(searcher);
            searcher.SizeLimit = limit;
            List<string> values = new List<string>();
            foreach (SearchResult result in searcher.FindAll())
                values.Add(attribute == "distinguishedName" ? result.Path.Substring(result.Path.IndexOf('/', "LDAP://".Length) + 1) : result.Properties[attribute][0].ToString());
            return values;
        }

        private static string Escape(string value)
        {
            return value.Replace("\\", "\\5c").Replace("*", "\\2a").Replace("(", "\\28").Replace(")", "\\29");
        }

        /// <summary>The DN of a user named by uid, cn or mail (a DN names itself); null when there is none.</summary>
        public static string GetUserDN(LDAPConfig ldap, string userName)
        {
            if (userName.Contains("=")) return userName;
            string name = Escape(userName);
            return Search(ldap, string.Format("(&(objectClass=inetOrgPerson)(|(uid={0})(cn={0})(mail={0})))", name), "distinguishedName", 1).FirstOrDefault();
        }

        /// <summary>The names (cn) of the groups the user is a member of.</summary>
        public static List<string> GetLDAPGroup(LDAPConfig ldap, string userName)
        {
            string dn = GetUserDN(ldap, userName);
            return dn == null ? new List<string>() : Search(ldap, string.Format("(&(objectClass=groupOfNames)(member={0}))", Escape(dn)), "cn", 0);
        }

        public static List<string> GetLDAPGroupForUser(LDAPConfig ldap, string userName)
        {
            return GetLDAPGroup(ldap, userName);
        }

        /// <summary>Up to limit user names (uid) matching the pattern, from the start-th on.</summary>
        public static List<string> GetLDAPUserLimit(LDAPConfig ldap, int limit, string pattern, int start)
        {
            return Search(ldap, string.Format("(&(objectClass=inetOrgPerson)(uid={0}))", pattern), "uid", start + limit).Skip(start).ToList();
        }

        /// <summary>Up to limit group names that roles can be given to, starting with filter.</summary>
        public static List<string> GetLDAPAuthorities(LDAPConfig ldap, int limit, string filter)
        {
            return Search(ldap, string.Format("(&(objectClass=groupOfNames)(cn={0}*))", Escape(filter)), "cn", limit);
        }
    }
}
