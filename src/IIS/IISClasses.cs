/*
 * Reads and changes IIS settings through Microsoft.Web.Administration: the list of sites, the
 * chosen site's first binding and SSL state, and two settings committed straight to
 * applicationHost.config. Each query builds a new ServerManager and so reads the configuration
 * fresh. The wizard's chosen site comes from the wizard's WebServer.IISWebSite.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using bms.Common.Model;
using Microsoft.Web.Administration;
using SOLDERA.NormalizeBI.ConfigurationWizard.Module;
using SOLDERA.NormalizeBI.Setup.BLL;

namespace SOLDERA.NormalizeBI.IIS.Models
{
    public class IISServer
    {
        public List<string> Sites
        {
            get { return new ServerManager().Sites.Select(s => s.Name).ToList(); }
        }

        /// <summary>"Port" (before the binding's last colon, which the host name follows) and "Protocol" of the chosen web site's first binding.</summary>
        public DataItem GetPortNProtocol()
        {
            string siteName = NormalizeBIWizard.GetInstance().WebServer.IISWebSite;
            // First throws when no site has the chosen name, or when that site has no binding.
            Binding binding = new ServerManager().Sites.First(s => s.Name == siteName).Bindings.First();
            // Binding information reads address:port:host. For example, "*:8080:" is cut at its
            // last colon to "*:8080", whose last part "8080" is the port; "[::]:443:" gives "443".
            return new DataItem { { "Port", binding.BindingInformation.Remove(binding.BindingInformation.LastIndexOf(':')).Split(':').Last() }, { "Protocol", binding.Protocol } };
        }

        public void EnableClientCertificateMappingAuthentication()
        {
            ServerManager manager = new ServerManager();
            // This sets the server-wide section, not one site's, and commits at once.
            manager.GetApplicationHostConfiguration().GetSection("system.webServer/security/authentication/clientCertificateMappingAuthentication")["enabled"] = true;
            manager.CommitChanges();
        }
    }
}

namespace IIS
{
    public class IISSite
    {
        private readonly string name;

        public IISSite(string name)
        {
            this.name = name;
        }

        /// <summary>Whether the site's first binding is https.</summary>
        public bool IsSSLWebSite()
        {
            Site site = new ServerManager().Sites.First(s => s.Name == name);
            // Only the first binding counts, and the comparison is case-sensitive. A site with no
            // binding is not SSL, while a missing site throws.
            return site.Bindings.Count > 0 && site.Bindings[0].Protocol == "https";
        }

        public void UpdateUploadReadAheadSize(int size)
        {
            ServerManager manager = new ServerManager();
            manager.GetApplicationHostConfiguration().GetSection("system.webServer/serverRuntime", name)["uploadReadAheadSize"] = size;
            manager.CommitChanges();
        }
    }
}

namespace SOLDERA.NormalizeBI.IIS
{
    public class WebServer
    {
        /// <summary>Whether the IIS component is installed (its configuration opens).</summary>
        public bool IsIISEnabled
        {
            get
            {
                try
                {
                    // The call returns true or throws, so any failure reads as IIS not available.
                    return NormalizeBIBLL.IsNativeIISavailable();
                }
                catch (Exception)
                {
                    return false;
                }
            }
        }

        public List<string> Sites
        {
            get { return new Models.IISServer().Sites; }
        }

        /// <summary>The web site the User Console is set up on.</summary>
        public string IISWebSite { get; set; }
    }
}
