/*
 * Validation routines for a configuration wizard. Each one reads its inputs from the
 * NormalizeBIWizard singleton, checks one area: IIS, the SAML signing certificate, the license,
 * the remote service, memory sizing, the publish and DW databases, LDAP or CAC settings. On
 * failure each writes user-facing text into ValidateMessage and returns false. DoWork runs any one
 * of them through a MyDelegate and brackets the call with the wizard's Refreshing and
 * ValidateResult fields, so the UI can tell a check is in progress and read its outcome. Several
 * validators also change state as they go: they enable IIS features, store the fetched
 * SecuritySetting, rewrite key files on disk, and set flags such as OverrideNDB,
 * UseExistingSchema, NeedShowLogPath and the LDAP success fields.
 */
using SOLDERA.NormalizeBI.ConfigurationWizard;
using SOLDERA.NormalizeBI.ConfigurationWizard.Classes;
using SOLDERA.NormalizeBI.ConfigurationWizard.I18N;
using SOLDERA.NormalizeBI.ConfigurationWizard.Module;
using SOLDERA.NormalizeBI.Model;
using SOLDERA.NormalizeBI.Setup;
using SOLDERA.NormalizeBI.Setup.BLL;
using SOLDERA.NormalizeBI.Setup.I18N;
using bms.Common.Configuration;
using bms.Common.Model;
using bms.Common.Util;
using SOLDERALog;
using IIS;
using SOLDERA.NormalizeBI.IIS.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Text;
using System.Xml;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography;
using System.Net.Security;
using System.Threading;

namespace SOLDERA.NormalizeBI
{
    /// <summary>
    /// Holds no instance state: apart from DoWork, every member is static, and results travel
    /// through the shared NormalizeBIWizard instance rather than return values alone.
    /// </summary>
    public class ValidateClass
    {
        /// <summary>
        /// Static slot of the same delegate type that DoWork accepts. None of the code below reads
        /// or assigns it.
        /// </summary>
        public static MyDelegate vd;

        /// <summary>
        /// Runs one validator delegate and publishes its result on the wizard. A null delegate does
        /// nothing, so ValidateMessage, Refreshing and ValidateResult keep their previous values.
        /// </summary>
        public void DoWork(MyDelegate o)
        {
            if (o != null)
            {
                // Clearing the message and result before the call keeps text and outcome from an
                // earlier validation from showing while this one runs.
                NormalizeBIWizard.GetInstance().ValidateMessage = "";
                NormalizeBIWizard.GetInstance().Refreshing = 3; //Start Validating.....
                NormalizeBIWizard.GetInstance().ValidateResult = false;

                // The validator's own return value becomes ValidateResult. The validator is
                // expected to set ValidateMessage itself when it returns false.
                NormalizeBIWizard.GetInstance().ValidateResult = o();

                // Resets the busy marker once the delegate has returned normally.
                NormalizeBIWizard.GetInstance().Refreshing = 0;
            }
        }

        /// <summary>
        /// Fits the parameterless bool shape that DoWork invokes, so a wizard step with nothing to
        /// check can still go through the same DoWork path.
        /// </summary>
        public static bool ReturnTrue()
        {
            return true;
        }

        /// <summary>
        /// Returns an empty string when the native IIS check passes, or when native IIS is reported
        /// as unavailable. Otherwise it returns a message. Callers treat any non-blank result as a
        /// failure.
        /// </summary>
        public static string ValidateNativeIIS() {
            try
            {
                // The site list is inspected only when native IIS is reported as available. If it
                // is not, the method falls through and returns the empty success value.
                if (NormalizeBIBLL.IsNativeIISavailable()) {
                    List<string> sites = new IISServer().Sites;
                    if (sites == null || sites.Count < 1)
                    {
                        return Common.GetValueFromXAML("IISwebsitelistisnull");
                    }
                }
            }
            catch(Exception ex) {
                //Native_IIS_is_not_available_
                SOLDERALogger.SETUP.Info(SOLDERA.NormalizeBI.ConfigurationWizard.I18N.Resource.ValidateClass_ValidateNativeIIS_Native_IIS_is_not_available_, ex);
                // An exception while reading sites is logged and its message is returned as the
                // error text, so the caller reports it just like the empty-site-list case.
                return ex.Message;
            }
            // Empty string means success.
            return "";
        }

        /// <summary>
        /// Checks run from cheapest to most specific: the IIS feature flag, then the native site
        /// list, then the IIS service, then the CAC-only requirements. The first failure sets
        /// ValidateMessage and stops the chain. Any exception is logged and turned into a false
        /// result carrying its message.
        /// </summary>
        public static bool ValidateIIS()
        {
            try
            {
                // IsIISEnabled on the wizard's WebServer settings is tested before anything
                // touches IIS objects.
                if (!NormalizeBIWizard.GetInstance().WebServer.IsIISEnabled)
                {
                    NormalizeBIWizard.GetInstance().ValidateMessage = 
                        SOLDERA.NormalizeBI.ConfigurationWizard.I18N.Resource.ValidateClass_ValidateIIS_IIS_is_unavailable__Please_install_the_IIS_component_and_re_run_Configuration_Wizard_;
                    return false;
                }

                // Reuses ValidateNativeIIS, which returns an empty string on success.
                string nativeIISErrMsg = ValidateNativeIIS();
                if (!string.IsNullOrWhiteSpace(nativeIISErrMsg))
                {
                    NormalizeBIWizard.GetInstance().ValidateMessage = nativeIISErrMsg;
                    return false;
                }

                if (!NormalizeBIBLL.IISExists())
                {
                    NormalizeBIWizard.GetInstance().ValidateMessage = 
                        SOLDERA.NormalizeBI.ConfigurationWizard.I18N.Resource.ValidateClass_ValidateIIS_IIS_service_is_not_detected__Please_make_sure_it_is_started_;
                    return false;
                }
                // CAC authentication adds checks on the configured site. It also makes
                // configuration changes here, so passing validation under CAC alters IIS.
                if (NormalizeBIWizard.GetInstance().CurrentNormalizeConfig.NBI.NBIApplication.UserAuthentication == ApplicationAuth.CAC)
                {
                    string iisWebSite = NormalizeBIWizard.GetInstance().WebServer.IISWebSite;
                    SOLDERALogger.SETUP.InfoFormat("Checking web site binding: [{0}]...", iisWebSite);
                    // The site is looked up by the name held in WebServer.IISWebSite. The same
                    // object is reused later to update UploadReadAheadSize.
                    IISSite site = new IISSite(iisWebSite);
                    // First binding of site should use SSL
                    if (!site.IsSSLWebSite())
                    {
                        SOLDERALogger.SETUP.Error("The first binding of site should use SSL.");
                        NormalizeBIWizard.GetInstance().ValidateMessage = "The first binding of site should use SSL.";
                        return false;
                    }
                    SOLDERALogger.SETUP.Info("Checking if the Client Certificate Mapping Authentication is installed...");
                    // Need to enable Client Certificate Mapping Authentication
                    if (!NormalizeBIBLL.HasClientCertificateMappingAuthentication())
                    {
                        SOLDERALogger.SETUP.Error("Need to install and enable the component of IIS [Client Certificate Mapping Authentication], RESTART IIS after installed.");
                        NormalizeBIWizard.GetInstance().ValidateMessage = "Need to install and enable the component of IIS [Client Certificate Mapping Authentication], RESTART IIS after installed.";
                        return false;
                    }
                    SOLDERALogger.SETUP.Info("Enabling the Client Certificate Mapping Authentication...");
                    // Runs only after HasClientCertificateMappingAuthentication has returned true.
                    // The server-wide feature is switched on as part of validation.
                    new IISServer().EnableClientCertificateMappingAuthentication();
                    SOLDERALogger.SETUP.InfoFormat("Updating the [{0}] UploadReadAheadSize value...", iisWebSite);
                    // The value comes from the application settings and is written to the chosen
                    // site. Any failure here lands in the outer catch and fails validation.
                    site.UpdateUploadReadAheadSize(NormalizeBIWizard.GetInstance().CurrentNormalizeConfig.NBI.NBIApplication.SiteUploadReadAheadSize);
                }
            }
            catch (Exception ex)
            {
                SOLDERALogger.SETUP.Error("Error occurred when validating IIS: ", ex);
                NormalizeBIWizard.GetInstance().ValidateMessage = ex.Message;
                return false;
            }
            return true;
        }

        /// <summary>
        /// Wraps ValidateNativeIIS as a bool validator that DoWork can run. The returned text is
        /// stored in ValidateMessage even when it is empty, which clears any earlier message.
        /// </summary>
        public static bool ValidateNativeIISAvalid()
        {
            NormalizeBIWizard.GetInstance().ValidateMessage = ValidateNativeIIS();
            if (!string.IsNullOrWhiteSpace(NormalizeBIWizard.GetInstance().ValidateMessage))
            {
                return false;
            }
            return true;
        }

        /// <summary>The signing certificate file opens with its password as a certificate with a private key.</summary>
        public static bool ValidateSAML()
        {
            // File existence is checked first, so a missing path gets its own message instead of a
            // generic cryptographic error.
            SAMLConfigWizard saml = NormalizeBIWizard.GetInstance().MySAML;
            if (!File.Exists(saml.SigningCertificateFile))
            {
                NormalizeBIWizard.GetInstance().ValidateMessage = string.Format(Common.GetValueFromXAML("SAMLCertificateFileNotFound"), saml.SigningCertificateFile);
                return false;
            }
            try
            {
                // Loading with the configured password throws CryptographicException for a wrong
                // password or unreadable content. The using block disposes the certificate on
                // every path.
                using (X509Certificate2 cert = new X509Certificate2(saml.SigningCertificateFile, saml.SigningCertificatePassword))
                {
                    if (!cert.HasPrivateKey)
                    {
                        NormalizeBIWizard.GetInstance().ValidateMessage = Common.GetValueFromXAML("SAMLCertificateNoPrivateKey");
                        return false;
                    }
                }
            }
            catch (CryptographicException ex)
            {
                // Only CryptographicException is caught. Other exceptions from the constructor,
                // such as argument errors, propagate to the caller.
                SOLDERALogger.SETUP.Error("Error occurred when opening the SAML signing certificate: ", ex);
                NormalizeBIWizard.GetInstance().ValidateMessage = string.Format(Common.GetValueFromXAML("SAMLCertificateCannotOpen"), ex.Message);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Reads the license status through NormalizeBIBLL.GetPentahoLicense. Only
        /// LicenseStatus.Valid passes, and every other status gets the same message.
        /// </summary>
        public static bool ValidateLicense()
        {
            try
            {
                if (NormalizeBIBLL.GetPentahoLicense().Status != LicenseStatus.Valid)
                {
                    NormalizeBIWizard.GetInstance().ValidateMessage = Common.GetValueFromXAML("Licenseisinvaild");
                    return false;
                }
                return true;
            }
            catch (Exception ex)
            {
                NormalizeBIWizard.GetInstance().ValidateMessage = ex.Message;
                SOLDERALogger.SETUP.Error("UI: ", ex);
                return false;
            }
        }

        /// <summary>
        /// Asks the remote service for three things in a fixed order: the security settings, then
        /// the license, then the key files. Each helper returns null or blank on success and error
        /// text otherwise. The first failure is logged with its detail and the user sees a general
        /// message, except for the key file step, which has its own.
        /// </summary>
        public static bool ValidateNormService()
        {
            try
            {
                // An HTTP probe of the index URL decides the flag passed to all three fetches. An
                // exception from the probe is caught below and reported as the general service
                // failure.
                bool isLocalNormalize = GetAuthenticationType();
                // Runs first because, on success, GetSecuritySetting stores the fetched
                // SecuritySetting on the wizard.
                string tResult = GetSecuritySetting(isLocalNormalize);
                if (!string.IsNullOrWhiteSpace(tResult))
                {
                    SOLDERALogger.SETUP.Error(string.Format("Error occurred when getting SecuritySetting from Data Platform: [{0}]", tResult));
                    NormalizeBIWizard.GetInstance().ValidateMessage = Resource.ValidateClass_ValidateNormService_Can_not_get_right_info_from_Normalize_Service_;
                    return false;
                }
                // Runs only after the security settings were accepted. It also sets license flags
                // on CurrentNormalizeConfig.NBI.
                tResult = GetNormalizeLicense(isLocalNormalize);
                if (!string.IsNullOrWhiteSpace(tResult))
                {
                    SOLDERALogger.SETUP.Error(string.Format("Error occurred when getting license info from Data Platform: [{0}]", tResult));
                    NormalizeBIWizard.GetInstance().ValidateMessage = Resource.ValidateClass_ValidateNormService_Can_not_get_right_info_from_Normalize_Service_;
                    return false;
                }
                // Runs last. On success it may rewrite key files on disk and reinitialise key
                // handling.
                tResult = GetKPContent(isLocalNormalize);
                if (!string.IsNullOrWhiteSpace(tResult))
                {
                    SOLDERALogger.SETUP.Error(string.Format("Error occurred when getting KP file from Data Platform: [{0}]", tResult));
                    NormalizeBIWizard.GetInstance().ValidateMessage = "Getting the kp.json failed.";
                    return false;
                }
            }
            catch (Exception ex)
            {
                // Unexpected exceptions from any step share the same general message. The
                // exception details go only to the log.
                NormalizeBIWizard.GetInstance().ValidateMessage = Resource.ValidateClass_ValidateNormService_Can_not_get_right_info_from_Normalize_Service_;
                SOLDERALogger.SETUP.Error("Error occurred when getting information from Data Platform:", ex);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Works like GetXmlStrFromNormalize but passes no log URL and no local flag to
        /// GetNormalizeInfo. The retry rules are the same: up to three attempts, with a pause after
        /// each failed one.
        /// </summary>
        private static string GetXmlStrFromUnAuthNormalize(NormalizeWebAccount nwAccount, string url)
        {
            int maxCount = 3;
            int iCount = 0;
            string tResult = "";
            // The loop repeats while the result is blank or starts with "Error", capped at
            // maxCount attempts. An exception leaves tResult unchanged, so it counts as a failed
            // attempt.
            while (iCount < maxCount && (string.IsNullOrWhiteSpace(tResult) || tResult.StartsWith("Error")))
            {
                try
                {
                    // A domain of "." is passed as an empty string. Any other domain, including
                    // null, is passed as it stands.
                    tResult = NormalizeBIBLL.GetNormalizeInfo(
                        url,
                        nwAccount.currentAccount4Security.UserName,
                        nwAccount.Password,
                        nwAccount.Domain == "." ? "" : nwAccount.Domain,
                        60000);
                }
                catch (Exception ex)
                {
                    SOLDERALogger.SETUP.Error(ex);
                }
                iCount++;
                if (string.IsNullOrWhiteSpace(tResult) || tResult.StartsWith("Error"))
                {
                    SOLDERALogger.SETUP.InfoFormat(Resource.ValidateClass_GetNormalizeLicense_Try_to_get_information_from_Normalize_Service__Times__0_, iCount, url);
                    // The pause also follows the third failed attempt. Three failures therefore
                    // wait 3 × 10000 ms = 30 seconds in total, on top of the time spent in the
                    // calls themselves.
                    System.Threading.Thread.Sleep(10000);//10 seconds for every trying.
                }
            }
            return tResult;
        }

        /// <summary>
        /// Fetches raw XML text from one service URL, using the credentials in nwAccount and the
        /// 60000 argument. It returns the last response even when every attempt failed, so callers
        /// must check again for blank or "Error"-prefixed text.
        /// </summary>
        private static string GetXmlStrFromNormalize(NormalizeWebAccount nwAccount, string url, string logUrl, bool isLocal)
        {
            int maxCount = 3;
            int iCount = 0;
            string tResult = "";
            // Success means any non-blank text that does not start with "Error". The first such
            // response ends the loop.
            while (iCount < maxCount && (string.IsNullOrWhiteSpace(tResult) || tResult.StartsWith("Error")))
            {
                try
                {
                    // logUrl and isLocal are handed through unchanged to GetNormalizeInfo, and the
                    // retry loop never inspects them.
                    tResult = NormalizeBIBLL.GetNormalizeInfo(
                        url,
                        nwAccount.currentAccount4Security.UserName,
                        nwAccount.Password,
                        nwAccount.Domain == "." ? "" : nwAccount.Domain,
                        60000, 
                        logUrl, 
                        isLocal);
                }
                catch (Exception ex)
                {
                    SOLDERALogger.SETUP.Error(ex);
                }
                iCount++;
                if (string.IsNullOrWhiteSpace(tResult) || tResult.StartsWith("Error"))
                {
                    SOLDERALogger.SETUP.InfoFormat(Resource.ValidateClass_GetNormalizeLicense_Try_to_get_information_from_Normalize_Service__Times__0_, iCount, url);
                    System.Threading.Thread.Sleep(10000);//10 seconds for every trying.
                }
            }
            return tResult;
        }

        /// <summary>
        /// Fetches the license dictionary and copies its flags onto CurrentNormalizeConfig.NBI. It
        /// returns null when the license is usable, or error text when it is not. Exceptions,
        /// including malformed XML, are logged and returned as their message.
        /// </summary>
        private static string GetNormalizeLicense(bool isLocal)
        {
            try
            {
                NormalizeWebAccount nwAccount = NormalizeBIWizard.GetInstance().NormalizeWebAccount;

                // Both the license URL and the log URL come from the wizard's NormalizeWebAccount.
                string strReturn = GetXmlStrFromNormalize(nwAccount, nwAccount.NormalizeLicenseUrl, nwAccount.NormalizeLogUrl, isLocal);

                // After the retries, a blank response becomes the general service message, and an
                // "Error"-prefixed response is passed back as it stands.
                if (string.IsNullOrWhiteSpace(strReturn))
                {
                    return Resource.ValidateClass_ValidateNormService_Can_not_get_right_info_from_Normalize_Service_;
                }
                else if (strReturn.StartsWith("Error"))
                {
                    return strReturn;
                }

                // The response is an XML document whose root element's text is itself a serialized
                // ValueDict. That inner text is deserialized again below.
                XmlDocument doc = new XmlDocument();
                doc.LoadXml(strReturn);
                string strData = doc.DocumentElement.InnerText;
                ValueDict dictNormalizeInfo = SerializeHelper.DeSerilizeObjectByXMLString<ValueDict>(strData);
                // A dictionary with fewer than two entries is rejected before any flag is read.
                // For example, a reply holding only "IsTrial" fails here.
                if (dictNormalizeInfo.Count < 2)
                {
                    return string.Format(Resource.ValidateClass_GetNormalizeLicense_Get_Normalize_license_information_error__url__0_, nwAccount.NormalizeLicenseUrl);
                }
                // The flags are written to the shared config in the order IsTrial, HasAnalyze,
                // HasConsole. If the console check below then fails, the first two flags have
                // already been changed.
                NormalizeBIWizard.GetInstance().CurrentNormalizeConfig.NBI.IsTrialLicense = dictNormalizeInfo.GetDictVal<bool>("IsTrial");
                NormalizeBIWizard.GetInstance().CurrentNormalizeConfig.NBI.ContainAnalyzeLicense = dictNormalizeInfo.GetDictVal<bool>("HasAnalyze");
                // Without the analyze license the component is forced to InstallState.Unselect, so
                // it cannot stay selected for installation.
                if (!NormalizeBIWizard.GetInstance().CurrentNormalizeConfig.NBI.ContainAnalyzeLicense)
                {
                    NormalizeBIWizard.GetInstance().CurrentNormalizeConfig.NBI.AnalyzeInstallState = InstallState.Unselect;
                }
                // A missing HasConsole flag fails the whole license step, whatever the other flags
                // say.
                NormalizeBIWizard.GetInstance().CurrentNormalizeConfig.NBI.ContainUserConsole = dictNormalizeInfo.GetDictVal<bool>("HasConsole");
                if (!NormalizeBIWizard.GetInstance().CurrentNormalizeConfig.NBI.ContainUserConsole)
                {
                    //User console license is required to proceed.
                    return string.Format(Resource.ValidateClass_GetNormalizeLicense_Your_license_does_not_contain_User_Console_and_Analyze_feature__You_can_not_use_the_wizar_, "Welrotec User Console");
                }
            }
            catch (Exception e)
            {
                SOLDERALogger.SETUP.Error("Error occurred when getting license info from Data Platform: ", e);
                return e.Message;
            }
            // Null is the success value. ValidateNormService tests it with IsNullOrWhiteSpace.
            return null;
        }

        /// <summary>
        /// Returns true only when an anonymous GET of the index URL answers 401 Unauthorized. Any
        /// other status returns false, and network errors propagate to the caller.
        /// </summary>
        private static bool GetAuthenticationType()
        {
            HttpClient webClient = null;
            HttpResponseMessage resp = null;
            try
            {
                var url = NormalizeBIWizard.GetInstance().NormalizeWebAccount.NormalizeIndexUrl;
                // For https URLs, the process-wide ServicePointManager protocol set is replaced
                // with TLS 1.0, 1.1 and 1.2 before the request. This affects every later
                // connection in the process that relies on that setting.
                if (url.StartsWith("https", StringComparison.OrdinalIgnoreCase))
                {
                    ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
                }
                webClient = new HttpClient();
                // Blocks on the async call with .Result, so a failure surfaces wrapped in an
                // AggregateException.
                resp = webClient.GetAsync(new Uri(url)).Result;
                if (resp.StatusCode == System.Net.HttpStatusCode.Unauthorized)
                {
                    return true;
                }
                return false;
            }
            catch
            {
                // The bare rethrow keeps the original stack. The catch exists only so that the
                // finally block releases the client and the response.
                throw;
            }
            finally
            {
                if (resp != null) resp.Dispose();
                if (webClient != null) webClient.Dispose();
            }
        }

        /// <summary>
        /// Fetches the security settings, rejects them if key parts are missing, and only then
        /// stores them on the wizard. Returns null on success and error text otherwise.
        /// </summary>
        private static string GetSecuritySetting(bool isLocal)
        {
            try
            {
                NormalizeWebAccount nwAccount = NormalizeBIWizard.GetInstance().NormalizeWebAccount;

                // Uses nwAccount.Url, unlike the license and key fetches, which use their own
                // dedicated URLs.
                string strReturn = GetXmlStrFromNormalize(nwAccount, nwAccount.Url, nwAccount.NormalizeLogUrl, isLocal);

                if (string.IsNullOrWhiteSpace(strReturn))
                {
                    return Resource.ValidateClass_ValidateNormService_Can_not_get_right_info_from_Normalize_Service_;
                }
                else if (strReturn.StartsWith("Error"))
                {
                    return strReturn;
                }

                XmlDocument doc = new XmlDocument();
                doc.LoadXml(strReturn);
                string strData = doc.DocumentElement.InnerText;
                // Same double parsing as the license: the XML root's text is deserialized into a
                // SecuritySetting.
                SecuritySetting ss = SerializeHelper.DeSerilizeObjectByXMLString<SecuritySetting>(strData);
                // Three conditions must all hold. First, the auth type is Basic or WIN, or an LDAP
                // URL is set. Second, the publish DB host is non-blank. Third, CAC settings carry
                // certificate content whenever CAC is chosen. For example, CAC with an LDAP URL
                // and a host but empty CertificateContent is rejected.
                if (
                    (ss.LDAP.UserAuthentication == ApplicationAuth.Basic ||
                    ss.LDAP.UserAuthentication == ApplicationAuth.WIN ||
                    !string.IsNullOrWhiteSpace(ss.LDAP.URL) ) &&
                    !string.IsNullOrWhiteSpace(ss.Publish_DBConnection.Host) &&
                    (ss.LDAP.UserAuthentication != ApplicationAuth.CAC || !string.IsNullOrWhiteSpace(ss.CAC.CertificateContent))
                    )
                {
                    //Every is fine
                }
                else
                {
                    return Resource.ValidateClass_GetSecuritySetting_Get_incorrect_info_;
                }

                // Assigned only after the checks pass, so a rejected reply leaves any earlier
                // SecuritySetting in place.
                NormalizeBIWizard.GetInstance().SecuritySetting = ss;
            }
            catch (Exception e)
            {
                SOLDERALogger.SETUP.Error("Error occurred when getting SecuritySetting from Data Platform: ", e);
                return e.Message;
            }
            return null;
        }

        /// <summary>
        /// Fetches the key file payload from the encryption URL and hands its inner text to
        /// SyncKPFiles. Returns null on success, including when the payload is empty, and error
        /// text otherwise.
        /// </summary>
        private static string GetKPContent(bool isLocal)
        {
            try
            {
                NormalizeWebAccount nwAccount = NormalizeBIWizard.GetInstance().NormalizeWebAccount;
                // Unlike the other fetches, an "Error" reply is also logged here before it is
                // returned.
                string strReturn = GetXmlStrFromNormalize(nwAccount, nwAccount.NormalizeEncrypUrl, nwAccount.NormalizeLogUrl, isLocal);

                if (string.IsNullOrWhiteSpace(strReturn))
                {
                    return Resource.ValidateClass_ValidateNormService_Can_not_get_right_info_from_Normalize_Service_;
                }
                else if (strReturn.StartsWith("Error"))
                {
                    SOLDERALogger.SETUP.Error(strReturn);
                    return strReturn;
                }

                XmlDocument doc = new XmlDocument();
                doc.LoadXml(strReturn);
                string kpFilesContext = doc.DocumentElement.InnerText;
                // Runs in automatic mode through the default parameter, so mismatched keys are
                // written to disk.
                SyncKPFiles(kpFilesContext);
            }
            catch (Exception e)
            {
                SOLDERALogger.SETUP.Error("Error occurred when getting KP file from Data Platform: ", e);
                return e.Message;
            }
            return null;
        }

        /// <summary>
        /// Deletes the file only if it exists, so a missing file is not treated as an error.
        /// </summary>
        private static void RemoveFile(string filePath)
        {
            if (System.IO.File.Exists(filePath))
            {
                SOLDERALogger.DEFAULT.InfoFormat("SyncKPFiles, remove the file.[{0}]", filePath);
                System.IO.File.Delete(filePath);
            }
        }

        /// <summary>
        /// Writes the content over the file, or removes the file when the content is null or empty.
        /// The same call therefore both syncs and clears a key file.
        /// </summary>
        private static void WriteToFile(string filePath, string fileContext)
        {
            if (string.IsNullOrEmpty(fileContext))
            {
                //it's safer to remove the null context file, aklways 
                RemoveFile(filePath);
            }
            else
            {
                // FileMode.Create truncates an existing file. Disposing the writer also closes the
                // underlying FileStream.
                using (StreamWriter sr = new StreamWriter(new FileStream(filePath, FileMode.Create, FileAccess.Write)))
                {
                    sr.Write(fileContext);
                    sr.Flush();
                    SOLDERALogger.DEFAULT.InfoFormat("SyncKPFiles, write the file.[{0}]", filePath);
                }
            }
        }

        /// <summary>
        /// Applies the key payload by comparing hashes rather than file contents, and writes each
        /// file only when its hash differs from the loaded key. With automode false it only logs
        /// that a rewrite is needed. It always finishes by reinitialising DPKeyProvider.
        /// </summary>
        private static void SyncKPFiles(string kpFilesContext, bool automode=true)
        {
            // An empty payload leaves both files and the loaded keys unchanged, and DPKeyProvider
            // is not reinitialised.
            if (string.IsNullOrEmpty(kpFilesContext))
            {
                SOLDERALogger.SETUP.Warn("SyncKPFiles, The remoting service return is empty.");
                return;
            }
            // The payload is JSON that maps names to encoded strings. A missing "akey" or "rkey"
            // entry throws KeyNotFoundException, which GetKPContent catches and returns as its
            // error text.
            Dictionary<string, string> contexts = CommonUtil.JsonDeserialize<Dictionary<string, string>>(kpFilesContext);

            // The "rkey" entry is what gets written as kp.json.
            string akeyContent = EncryptUtil.SafeDecode(contexts["akey"]);
            string kpContent = EncryptUtil.SafeDecode(contexts["rkey"]);

            // The trailing backslash in this folder path lets the file names below be appended
            // with plain string concatenation.
            string tomcatWebFolder = Path.Combine(NormalizeBIBLL.GetInstallPath(), @"Tools\Tomcat\webapps\soldera\WEB-INF\conf\");

            // The decoded content is hashed, encoded, and compared with the akey already loaded.
            // Blank content hashes to an empty string through MyCalculateMD5Hash instead of
            // reaching CalculateMD5Hash.
            if (!EncryptUtil.IsSameAKey(EncryptUtil.SafeEncode(MyCalculateMD5Hash(akeyContent))))
            {
                if (automode)
                {
                    string akeyFileName = "akey.txt";
                    // Each key file is written in two places: the install Bin folder and the web
                    // application's conf folder. Both copies receive identical content.
                    WriteToFile(Path.Combine(NormalizeBIBLL.GetInstallPath(), @"Bin", akeyFileName), akeyContent);
                    WriteToFile(tomcatWebFolder + akeyFileName, akeyContent);
                    SOLDERALogger.SETUP.Info("SyncKPFiles, The akey overwrited.");
                }
                else
                {
                    SOLDERALogger.SETUP.Warn("SyncKPFiles, The akey should be overwrited.");
                }
            }

            //double reassure akey load
            EncryptUtil.InitAES(true);
            // This comparison runs after InitAES, so it is made against key state loaded after any
            // akey rewrite above.
            if (!EncryptUtil.IsSameRKey(EncryptUtil.SafeEncode(MyCalculateMD5Hash(kpContent))))
            {
                if (automode)
                {
                    string kpfileFileName = "kp.json";
                    WriteToFile(Path.Combine(NormalizeBIBLL.GetInstallPath(), @"Bin", kpfileFileName), kpContent);
                    WriteToFile(tomcatWebFolder + kpfileFileName, kpContent);
                    SOLDERALogger.SETUP.Info("SyncKPFiles, The kp.json overwrited.");
                }
                else
                {
                    SOLDERALogger.SETUP.Warn("SyncKPFiles, The kp.json should be overwrited.");
                }
            }
            // Runs on every non-empty payload, whether or not any file changed.
            DPKeyProvider.Instance.Init();
        }

        /// <summary>
        /// Gives blank or whitespace input an empty hash, so it never passes blank text to
        /// CommonUtil.CalculateMD5Hash.
        /// </summary>
        private static string MyCalculateMD5Hash(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return "";
            }
            else
            {
                return CommonUtil.CalculateMD5Hash(text);
            }
        }

        /// <summary>
        /// Passes only when the wizard's InstallState is exactly Completed.
        /// </summary>
        public static bool ValidateInstallationProgress()
        {
            if (NormalizeBIWizard.GetInstance().InstallState == InstallState.Completed)
                return true;
            else
                return false;
        }

        /// <summary>
        /// Hard limits decide the result: each size must reach its minimum, and the two together
        /// must fit in physical memory. Softer limits against AvailableSize and the suggested
        /// minimums only produce a warning in MemoryModule.WarnMessage while still returning true.
        /// </summary>
        public static bool ValidateMemory()
        {
            // Cleared first so a warning from an earlier run does not linger after a passing run
            // with no warnings.
            MemoryModule.WarnMessage = "";
            int physicalSize = NormalizeBIWizard.GetInstance().Memory_Module.PhysicalMemorySize;
            int memorySize = NormalizeBIWizard.GetInstance().Memory_Module.MemorySize;
            int searchMemorySize = NormalizeBIWizard.GetInstance().Memory_Module.SearchMemorySize;

            // Example: physical 16000, memory 4000, search 2000. The sum of 6000 is within 16000,
            // so this branch returns true provided both minimums are met, and then only warnings
            // can follow.
            if (memorySize >= MemoryModule.MinValue && searchMemorySize >= MemoryModule.MinSearchValue && (memorySize + searchMemorySize) <= physicalSize)
            {
                //check if the memory size matches requirement for Console and Search services
                int availableSize = NormalizeBIWizard.GetInstance().Memory_Module.AvailableSize;
                // Each failing soft check overwrites this variable. Every warning is logged, but
                // only the last one to apply reaches WarnMessage.
                string suggestionMessage = "";
                if (memorySize < MemoryModule.SuggestMinValue)
                {
                    suggestionMessage = string.Format(SOLDERA.NormalizeBI.ConfigurationWizard.I18N.Resource.ValidateClass_ValidateMemory_Memory_size_can_not_less_than__0__, "Maximum RAM");
                    SOLDERALogger.SETUP.Warn(suggestionMessage);
                }
                if (memorySize > availableSize)
                {
                    suggestionMessage = string.Format(SOLDERA.NormalizeBI.ConfigurationWizard.I18N.Resource.ValidateClass_ValidateMemory_Memory_size_can_not_higer_than__0__, "Maximum RAM", "Welrotec User Console");
                    SOLDERALogger.SETUP.Warn(suggestionMessage);
                }
                if (searchMemorySize < MemoryModule.SuggestSearchMinValue)
                {
                    suggestionMessage = string.Format(SOLDERA.NormalizeBI.ConfigurationWizard.I18N.Resource.ValidateClass_ValidateMemory_Memory_size_can_not_less_than__0__, "Maximum Search RAM");
                    SOLDERALogger.SETUP.Warn(suggestionMessage);
                }
                if (searchMemorySize > availableSize)
                {
                    suggestionMessage = string.Format(SOLDERA.NormalizeBI.ConfigurationWizard.I18N.Resource.ValidateClass_ValidateMemory_Memory_size_can_not_higer_than__0__, "Maximum Search RAM", "Welrotec User Console");
                    SOLDERALogger.SETUP.Warn(suggestionMessage);
                }
                if ((searchMemorySize + memorySize) > availableSize)
                {
                    suggestionMessage =
                        SOLDERA.NormalizeBI.ConfigurationWizard.I18N.Resource.ValidateClass_ValidateMemory_The_total_allotted_memory_for_both_components_exceeds_the_total_available_memory_on_the_machine__This_may_result_in_unexplained_errors_and_performance_issues_when_using_the_SOLDERA_User_Console_;
                    SOLDERALogger.SETUP.Warn(suggestionMessage);
                }
                // Soft warnings never fail validation. The UI reads WarnMessage separately.
                MemoryModule.WarnMessage = suggestionMessage;
                return true;
            }
            else
            {
                // The three checks run in sequence and each one overwrites ValidateMessage. If the
                // sum check also fails, its message wins over the two minimum messages.
                if (memorySize < MemoryModule.MinValue)
                {
                    NormalizeBIWizard.GetInstance().ValidateMessage = string.Format(SOLDERA.NormalizeBI.ConfigurationWizard.I18N.Resource.ValidateClass_ValidateMemory_The_assigned_memory_can_not_below_the_minimum_memory_, MemoryModule.MinValue);
                }
                if (searchMemorySize < MemoryModule.MinSearchValue)
                {
                    NormalizeBIWizard.GetInstance().ValidateMessage = string.Format(SOLDERA.NormalizeBI.ConfigurationWizard.I18N.Resource.ValidateClass_ValidateMemory_The_assigned_search_memory_must_be_equal_to_or_greater_than_the_minimum_memory_requirement___0__MB__, MemoryModule.MinSearchValue);
                }
                if (memorySize + searchMemorySize > physicalSize)
                {
                    NormalizeBIWizard.GetInstance().ValidateMessage = SOLDERA.NormalizeBI.ConfigurationWizard.I18N.Resource.ValidateClass_ValidateMemory_The_assigned_memory_can_not_above_the_total_memory_;
                }
                // Logs whichever message was set last.
                SOLDERALogger.SETUP.Error(NormalizeBIWizard.GetInstance().ValidateMessage);
                return false;
            }
        }

        /// <summary>
        /// Goes through four stages in order: connect, confirm the publish schema, check the
        /// version against "5.0", and for Oracle check the CREATE VIEW privilege. Each failure sets
        /// its own message. SetupException is handled apart from other exceptions so that error
        /// code 500 can switch on NeedShowLogPath.
        /// </summary>
        public static bool ValidatePublishDB()
        {
            NormalizeBIWizard NormalizeBIWizardInstance = NormalizeBIWizard.GetInstance();
            try
            {
                // Both flags are reset first, so a passing run never shows a stale message or
                // log-path hint.
                NormalizeBIWizardInstance.NeedShowLogPath = false;
                NormalizeBIWizardInstance.ValidateMessage = "";
                // The connection test comes first. A failed connection gives the connect-failed
                // message before any schema query runs.
                if (NormalizeBIBLL.TestConnection(NormalizeBIWizardInstance.PublishDB.CurrentDB))
                {
                    //e.g. NBNormalize
                    if (NormalizeBIBLL.IsNormalizePublishSchema(NormalizeBIWizardInstance.PublishDB.CurrentDB))
                    {
                        // Uses IsSupportedPublishVersion with "5.0". A schema that fails it gets
                        // the unsupported-version message.
                        if (NormalizeBIBLL.IsSupportedPublishVersion(NormalizeBIWizardInstance.PublishDB.CurrentDB, "5.0"))
                        {
                            //Oracle need specific privileges.
                            if (NormalizeBIWizardInstance.ConnectionType == ConnectionType.ORACLE)
                            {
                                // Only ConnectionType.ORACLE needs this privilege check. Other
                                // database types pass once the version is accepted.
                                if (NormalizeBIBLL.TestOracleHasPrivilege(NormalizeBIWizardInstance.PublishDB.CurrentDB, "CREATE VIEW"))
                                    return true;

                                // The message names PublishDB.User, the account that lacks the
                                // privilege.
                                NormalizeBIWizardInstance.ValidateMessage = string.Format(Resource.ValidateClass_ValidatePublishDB_, NormalizeBIWizardInstance.PublishDB.User);
                                return false;//no permission.
                            }
                            return true;
                        }
                        else
                        {
                            // The unsupported-version text names PublishDB.User for Oracle and
                            // PublishDB.Catalog for other types.
                            if (NormalizeBIWizardInstance.ConnectionType == ConnectionType.ORACLE)
                            {
                                //e.g. Syble-O-NBNormalize
                                NormalizeBIWizardInstance.ValidateMessage = string.Format(Common.GetValueFromXAML("unsupportversiondatabase"), NormalizeBIWizardInstance.PublishDB.User, "Welrotec User Console");
                            }
                            else
                            {
                                //e.g. SQ-WIN-NBNormalize
                                NormalizeBIWizardInstance.ValidateMessage = string.Format(Common.GetValueFromXAML("unsupportversiondatabase"), NormalizeBIWizardInstance.PublishDB.Catalog, "Welrotec User Console");
                            }
                            return false;
                        }
                    }
                    else
                    {
                        NormalizeBIWizardInstance.ValidateMessage = 
                            SOLDERA.NormalizeBI.ConfigurationWizard.I18N.Resource.ValidateClass_ValidatePublishDB_The_specified_database_is_not_a_valid_SOLDERA_Normalize_Publish_database_;
                        return false;
                    }
                }
                else
                {
                    NormalizeBIWizardInstance.ValidateMessage = 
                        string.Format(SOLDERA.NormalizeBI.ConfigurationWizard.I18N.Resource.ValidateClass_ValidatePublishDB_Connect_to__0__failed_, "Welrotec Publish");
                    return false;
                }
            }
            catch (SetupException ex)
            {
                // Error code 500 additionally asks the UI to show where the log is kept. Every
                // SetupException returns false.
                if (ex.ErrorCode == 500)
                {
                    NormalizeBIWizardInstance.NeedShowLogPath = true;
                }
                NormalizeBIWizardInstance.ValidateMessage = ex.Message;
                SOLDERALogger.SETUP.Error("UI: ", ex);
                return false;
            }
            catch (Exception ex)
            {
                NormalizeBIWizardInstance.ValidateMessage = ex.Message;
                SOLDERALogger.SETUP.Error("UI: ", ex);
                return false;
            }
        }

        /// <summary>
        /// Returns true only for a DW schema. An exception also yields false, after putting its
        /// message in ValidateMessage, so callers cannot tell an error from a non-DW schema by the
        /// return value alone.
        /// </summary>
        public static bool ValidateExistingNDW(DBConnectionBase db)
        {
            try
            {
                if (NormalizeBIBLL.IsNormalizeDWSchema(db))
                {
                    return true;
                }
                return false;
            }
            catch (Exception ex)
            {
                NormalizeBIWizard.GetInstance().ValidateMessage = ex.Message;
                SOLDERALogger.SETUP.Error("UI: ", ex);
                return false;
            }
        }
       
        /// <summary>
        /// The DW database step branches on DWDatabaseWay: New, Existing or GenerateScripte. It
        /// first checks account inputs, then the database itself, and finally, for SQL Server
        /// Windows accounts, WindowsUtil.IsAdmin. The New path returns before that final check.
        /// Several wizard flags are reset at the start and set along the way: ScriptNeedWarning,
        /// NeedShowLogPath, OverrideNDB and UseExistingSchema.
        /// </summary>
        public static bool ValidateBDWDB()
        {
            try
            {
                // Resetting these four flags up front keeps results from an earlier run of this
                // step out of the current one.
                NormalizeBIWizard.GetInstance().ScriptNeedWarning = false;
                NormalizeBIWizard.GetInstance().NeedShowLogPath = false;
                NormalizeBIWizard.GetInstance().ValidateMessage = "";
                NormalizeBIWizard.GetInstance().OverrideNDB = false;


                // Input checks run before any database call, so wrong credentials or a mismatched
                // password confirmation fail fast.
                if (NormalizeBIWizard.GetInstance().DWDatabaseWay == DWDBWay.New)
                {
                    //===========
                    //check service account
                    //===========
                    if (NormalizeBIWizard.GetInstance().NormalizeDWDBADB.ConnectionType == ConnectionType.SQLServer
                        && NormalizeBIWizard.GetInstance().NormalizeDWDBADB.IsWin)
                    {
                        // For a SQL Server DBA account with Windows auth, the credentials are
                        // tested against Windows. For any other DBA account, the DW user must not
                        // equal the DBA user. That comparison uses ==, so it is case-sensitive.
                        if (!WindowsUtil.TestNTAccount(
                            NormalizeBIWizard.GetInstance().NormalizeDWDBADB.User,
                            NormalizeBIWizard.GetInstance().NormalizeDWDBADB.Password))
                        {
                            //Username or password may"
                            NormalizeBIWizard.GetInstance().ValidateMessage = Common.GetValueFromXAML("uierr_ChooseServiceUser_TestNTAccount_The_windows_service_username_or_password_isn_t_correct__Please_check_your_account_in_your_domain_");
                            return false;
                        }

                    }
                    else if (NormalizeBIWizard.GetInstance().NormalizeDWDBADB.User == NormalizeBIWizard.GetInstance().NormalizeDWDB.User)
                    {
                        //Username or password you entered is cleashed with the admin credential"
                        NormalizeBIWizard.GetInstance().ValidateMessage = Common.GetValueFromXAML("Username_entered_is_already_in_use_by_the_DBA_account");
                        return false;
                    }

                    // For a SQL Server DW account, Windows auth is tested against Windows, while
                    // SQL auth compares Password with DBPasswordSConfirm.
                    if (NormalizeBIWizard.GetInstance().NormalizeDWDB.ConnectionType == ConnectionType.SQLServer)
                    {
                        if (NormalizeBIWizard.GetInstance().NormalizeDWDB.IsWin)
                        {
                            if (!WindowsUtil.TestNTAccount(
                            NormalizeBIWizard.GetInstance().NormalizeDWDB.User,
                            NormalizeBIWizard.GetInstance().NormalizeDWDB.Password))
                            {
                                //Username or password may"
                                NormalizeBIWizard.GetInstance().ValidateMessage = Common.GetValueFromXAML("uierr_ChooseServiceUser_TestNTAccount_The_windows_service_username_or_password_isn_t_correct__Please_check_your_account_in_your_domain_");
                                return false;
                            }
                        }
                        else
                        {
                            if (NormalizeBIWizard.GetInstance().NormalizeDWDB.Password != NormalizeBIWizard.GetInstance().NormalizeDWDB.DBPasswordSConfirm)
                            {
                                //"The password and password confirmation are not same"
                                NormalizeBIWizard.GetInstance().ValidateMessage = Common.GetValueFromXAML("uimsg_LCreateDBSettingSA_textBoxConfirmPwd_Validating_Please_confire_your_password_");
                                return false;
                            }
                        }
                    }
                    else
                    {
                        //"The password and password confirmation are not same"
                        if (NormalizeBIWizard.GetInstance().NormalizeDWDB.Password != NormalizeBIWizard.GetInstance().NormalizeDWDB.DBPasswordConfirm)
                        {
                            // DW accounts on other database types compare Password with
                            // DBPasswordConfirm.
                            NormalizeBIWizard.GetInstance().ValidateMessage = Common.GetValueFromXAML("uimsg_LCreateDBSettingSA_textBoxConfirmPwd_Validating_Please_confire_your_password_");
                            return false;
                        }
                    }


                }


                // Runs right after the input checks above, under the same New condition.
                if (NormalizeBIWizard.GetInstance().DWDatabaseWay == DWDBWay.New)
                {
                    bool res = false;
                    try
                    {
                        // Has its own catches so the DBA-test prefix is added to the message.
                        // Error code 500 again turns on NeedShowLogPath.
                        res = NormalizeBIBLL.TestIsDBA(NormalizeBIWizard.GetInstance().NormalizeDWDBADB.CurrentDB);
                    }
                    catch (SetupException ex)
                    {
                        if (ex.ErrorCode == 500)
                        {
                            NormalizeBIWizard.GetInstance().NeedShowLogPath = true;
                        }
                        NormalizeBIWizard.GetInstance().ValidateMessage = string.Format("{0} {1}",
                            Resource.ValidateClass_ValidateBDWDB_The_test_of_DBA_Credential_failed__, ex.Message);

                        SOLDERALogger.SETUP.Error("UI: DBA", ex);
                        return false;
                    }
                    catch (Exception ex)
                    {
                        NormalizeBIWizard.GetInstance().ValidateMessage = string.Format("{0} {1}", Resource.ValidateClass_ValidateBDWDB_The_test_of_DBA_Credential_failed__, ex.Message);
                        SOLDERALogger.SETUP.Error("UI: DBA", ex);
                        return false;
                    }

                    if (res)
                    {//DBA Credential OK

                        // If either account uses SQL Server authentication, the server must accept
                        // SQL logins. That is checked through the DBA connection.
                        if (NormalizeBIWizard.GetInstance().NormalizeDWDBADB.ConnectionType == ConnectionType.SQLServer
                             && (!NormalizeBIWizard.GetInstance().NormalizeDWDBADB.IsWin || !NormalizeBIWizard.GetInstance().NormalizeDWDB.IsWin))
                        {
                            //SQL Server Authentication mode is "Windows only" or "Mixed Mode"
                            if (!NormalizeBIBLL.IsSupportSQLAuth((DBConnectionSQLServer)NormalizeBIWizard.GetInstance().NormalizeDWDBADB.CurrentDB))
                            {
                                NormalizeBIWizard.GetInstance().ValidateMessage = Common.GetValueFromXAML("unsupportSqlserAuthentication");
                                return false;
                            }
                        }

                        if (NormalizeBIWizard.GetInstance().NormalizeDWDB.ConnectionType == ConnectionType.SQLServer
                            && !NormalizeBIWizard.GetInstance().NormalizeDWDB.IsWin)
                        {
                            // A SQL-auth DW login already in use elsewhere, as reported by
                            // HasAccountBeUsedByOther over the DBA connection, is refused.
                            if (NormalizeBIBLL.HasAccountBeUsedByOther((DBConnectionSQLServer)NormalizeBIWizard.GetInstance().NormalizeDWDBADB.CurrentDB, (DBConnectionSQLServer)NormalizeBIWizard.GetInstance().NormalizeDWDB.CurrentDB))
                            {
                                NormalizeBIWizard.GetInstance().ValidateMessage = string.Format(Common.GetValueFromXAML("Username_entered_is_already_in_use_by_a_third_party_database"), "Welrotec User Console");
                                return false;
                            }
                        }
                        //Check overwrite
                        NormalizeBIWizard.GetInstance().OverrideNDB = false;

                        // The schema name defaults to the DW user. When the wizard's
                        // ConnectionType is SQLServer, the catalog name is used instead.
                        string schemaName = NormalizeBIWizard.GetInstance().NormalizeDWDB.User;
                        if (NormalizeBIWizard.GetInstance().ConnectionType == ConnectionType.SQLServer)
                        {
                            schemaName = NormalizeBIWizard.GetInstance().NormalizeDWDB.Catalog;
                        }

                        // An existing schema does not fail validation. It sets OverrideNDB so
                        // later steps know the schema will be overwritten.
                        if (NormalizeBIBLL.SchemaExists(NormalizeBIWizard.GetInstance().NormalizeDWDBADB.CurrentDB, schemaName))
                        {
                            NormalizeBIWizard.GetInstance().OverrideNDB = true;
                        }

                        NormalizeBIWizard.GetInstance().ValidateMessage = "";
                        // The New path ends here with true and skips the local-admin check further
                        // down.
                        return true;//everything is fine
                    }
                    else
                    {
                        //DBA Credential is Not OK
                        NormalizeBIWizard.GetInstance().ValidateMessage = Resource.ValidateClass_ValidateBDWDB_The_specified_DBA_Credential_does_not_have_DBA_privilege_;
                        return false;
                    }
                }
                else if (NormalizeBIWizard.GetInstance().NormalizeDWDB.ConnectionType == ConnectionType.SQLServer
                   && NormalizeBIWizard.GetInstance().NormalizeDWDB.IsWin)
                {
                    // When the path is not New and the DW account is SQL Server with Windows auth,
                    // its credentials are tested before the Existing or script branches run.
                    if (!WindowsUtil.TestNTAccount(
                    NormalizeBIWizard.GetInstance().NormalizeDWDB.User,
                    NormalizeBIWizard.GetInstance().NormalizeDWDB.Password))
                    {
                        //Username or password may"
                        NormalizeBIWizard.GetInstance().ValidateMessage = Common.GetValueFromXAML("uierr_ChooseServiceUser_TestNTAccount_The_windows_service_username_or_password_isn_t_correct__Please_check_your_account_in_your_domain_");
                        return false;
                    }

                }

                // Existing path: the database must connect. A DW schema must then match the
                // expected version, while a non-DW schema is accepted and marked Malformed.
                if (NormalizeBIWizard.GetInstance().DWDatabaseWay == DWDBWay.Existing)
                {
                    // A failed connection sets the message and returns false before any schema
                    // query.
                    if (NormalizeBIBLL.TestConnection(NormalizeBIWizard.GetInstance().NormalizeDWDB.CurrentDB))
                    {
                        //Check if it's a DW schema:
                        if (ValidateExistingNDW(NormalizeBIWizard.GetInstance().NormalizeDWDB.CurrentDB))
                        {
                            //database version deal
                            string strDBVersion = NormalizeBIBLL.GetDWDBVersion(NormalizeBIWizard.GetInstance().NormalizeDWDB.CurrentDB);
                            // The configured major version and the requested version are both
                            // accepted. For example, major "9.1" accepts "9.1.3", and a
                            // Request_DW_DB_Version of "9.2.0" accepts "9.2.0" in any letter case.
                            string majorVersion = NormalizeBIWizard.GetInstance().CurrentNormalizeConfig.NBI.NormalizeDW_DB_Version;
                            if (strDBVersion.StartsWith(majorVersion) ||
                                0 == string.Compare(NormalizeBIWizard.GetInstance().Request_DW_DB_Version, strDBVersion, StringComparison.OrdinalIgnoreCase))
                            {
                                NormalizeBIWizard.GetInstance().UseExistingSchema = ExistingSchemaType.Proper;
                            }
                            else
                            {
                                // A version mismatch marks the schema ImproperVersion and fails.
                                // The message shows "[NULL]" in place of a blank database version.
                                NormalizeBIWizard.GetInstance().UseExistingSchema = ExistingSchemaType.ImproperVersion;
                                NormalizeBIWizard.GetInstance().ValidateMessage = string.Format(
                                    Common.GetValueFromXAML("DWversionisdifferentfromBIServerversion"),
                                    string.IsNullOrWhiteSpace(strDBVersion) ? "[NULL]" : strDBVersion,
                                    NormalizeBIWizard.GetInstance().Request_DW_DB_Version);
                                return false;
                            }
                            return true;
                        }
                        else
                        {
                            // A schema that is not a DW schema, or one whose check threw, is
                            // marked Malformed. It still reaches the true return below.
                            NormalizeBIWizard.GetInstance().UseExistingSchema = ExistingSchemaType.Malformed;
                        }
                        return true;
                    }
                    else
                    {
                        // Reuses the ValidatePublishDB_ resource text for a failed DW connection.
                        NormalizeBIWizard.GetInstance().ValidateMessage = Resource.ValidateClass_ValidatePublishDB_;
                        return false;//the schema is invalidate
                    }

                }
                else if (NormalizeBIWizard.GetInstance().DWDatabaseWay == DWDBWay.GenerateScripte)
                {
                    try
                    {
                        // The saved script path is kept only while the DW connection matches
                        // LastDWConnect. A null LastDWConnect or a different ConnectionType counts
                        // as different.
                        bool different = true;
                        if (NormalizeBIWizard.GetInstance().LastDWConnect != null
                            && NormalizeBIWizard.GetInstance().LastDWConnect.ConnectionType == NormalizeBIWizard.GetInstance().NormalizeDWDB.ConnectionType)
                        {
                            // Uses Equals on the connection objects. Whatever it counts as a
                            // difference clears DWSchemaPath.
                            different = !NormalizeBIWizard.GetInstance().LastDWConnect.Equals(NormalizeBIWizard.GetInstance().NormalizeDWDB.CurrentDB);
                        }
                        if (different)
                        {
                            NormalizeBIWizard.GetInstance().DWSchemaPath = "";
                        }
                        // Without a saved script, the step sets ScriptNeedWarning and the message
                        // but does not return false. Control continues to the admin check and can
                        // return true with the message still set.
                        if (string.IsNullOrWhiteSpace(NormalizeBIWizard.GetInstance().DWSchemaPath))
                        {
                            NormalizeBIWizard.GetInstance().ValidateMessage = string.Format(SOLDERA.NormalizeBI.ConfigurationWizard.I18N.Resource.ValidateClass_ValidateBDWDB_You_ve_not_saved_the_script__please_save_it_and_provide_it_to_your_DBA___After_your_DBA_has_created_the_database_you_can_chose__Connect_to_an_existing_Technopedia_Analyze_database__,
                                "Welrotec User Console");
                            // The UI uses this flag to tell the unsaved-script reminder apart from
                            // a hard failure.
                            NormalizeBIWizard.GetInstance().ScriptNeedWarning = true;
                        }
                        else
                        {
                            //has default db script name
                            if (!VerifyScriptConnection())
                            {
                                return false;
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        NormalizeBIWizard.GetInstance().ValidateMessage = ex.Message;
                        SOLDERALogger.SETUP.Error("UI: ", ex);
                        return false;
                    }
                }
            }
            catch (SetupException ex)
            {
                // Same SetupException handling as ValidatePublishDB: code 500 turns on
                // NeedShowLogPath.
                if (ex.ErrorCode == 500)
                {
                    NormalizeBIWizard.GetInstance().NeedShowLogPath = true;
                }
                NormalizeBIWizard.GetInstance().ValidateMessage = ex.Message;
                SOLDERALogger.SETUP.Error("UI: ", ex);
                return false;
            }
            catch (Exception ex)
            {
                NormalizeBIWizard.GetInstance().ValidateMessage = ex.Message;
                SOLDERALogger.SETUP.Error("UI: ", ex);
                return false;
            }
            try
            {
                // Reached by the Existing, GenerateScripte and other non-New paths, but only after
                // they pass. Only SQL Server DW accounts with Windows auth are checked, using
                // UserW and PasswordW.
                if (NormalizeBIWizard.GetInstance().NormalizeDWDB.ConnectionType == ConnectionType.SQLServer)
                {
                    if (NormalizeBIWizard.GetInstance().NormalizeDWDB.IsWin)
                    {
                        // Fails when WindowsUtil.IsAdmin returns false for these credentials.
                        // Exceptions from the check are reported like any other failure.
                        if (!WindowsUtil.IsAdmin(NormalizeBIWizard.GetInstance().NormalizeDWDB.UserW, NormalizeBIWizard.GetInstance().NormalizeDWDB.PasswordW))
                        {
                            NormalizeBIWizard.GetInstance().ValidateMessage = Common.GetValueFromXAML("Normalize_database_account_has_local_admin_right");
                            return false;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                NormalizeBIWizard.GetInstance().ValidateMessage = ex.Message;
                SOLDERALogger.SETUP.Error("UI: ", ex);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Runs the same connection, schema and version checks as the Existing branch of
        /// ValidateBDWDB, for a database built from a saved script. A non-DW schema is again marked
        /// Malformed and accepted.
        /// </summary>
        public static bool VerifyScriptConnection()
        {
            try
            {
                if (NormalizeBIBLL.TestConnection(NormalizeBIWizard.GetInstance().NormalizeDWDB.CurrentDB))
                {
                    //Check if it's a DW schema:
                    if (ValidateClass.ValidateExistingNDW(NormalizeBIWizard.GetInstance().NormalizeDWDB.CurrentDB))
                    {
                        //database version deal
                        string strDBVersion = NormalizeBIBLL.GetDWDBVersion(NormalizeBIWizard.GetInstance().NormalizeDWDB.CurrentDB);
                        string majorVersion = NormalizeBIWizard.GetInstance().CurrentNormalizeConfig.NBI.NormalizeDW_DB_Version;
                        if (strDBVersion.StartsWith(majorVersion) ||
                                0 == string.Compare(NormalizeBIWizard.GetInstance().Request_DW_DB_Version, strDBVersion, StringComparison.OrdinalIgnoreCase))
                        {
                            NormalizeBIWizard.GetInstance().UseExistingSchema = ExistingSchemaType.Proper;
                        }
                        else
                        {
                            NormalizeBIWizard.GetInstance().UseExistingSchema = ExistingSchemaType.ImproperVersion;
                            NormalizeBIWizard.GetInstance().ValidateMessage = string.Format(
                                    Common.GetValueFromXAML("DWversionisdifferentfromBIServerversion"),
                                    string.IsNullOrWhiteSpace(strDBVersion) ? "[NULL]" : strDBVersion,
                                    NormalizeBIWizard.GetInstance().Request_DW_DB_Version);
                            return false;
                        }
                        return true;
                    }
                    else
                    {
                        NormalizeBIWizard.GetInstance().UseExistingSchema = ExistingSchemaType.Malformed;
                    }
                    return true;
                }
                else
                {
                    NormalizeBIWizard.GetInstance().ValidateMessage = Resource.ValidateClass_ValidatePublishDB_;
                    return false;//the schema is invalidate
                }

            }
            catch (Exception ex)
            {
                NormalizeBIWizard.GetInstance().ValidateMessage = ex.Message;
                SOLDERALogger.SETUP.Error("UI: ", ex);
                return false;
            }
        }

        /// <summary>
        /// Rebuilds the application's GroupRoleMaps from the wizard's edited list, requires at
        /// least one Admin mapping, and under WINNLB records whether the mapping differs from
        /// LastGroupRoleMapping.
        /// </summary>
        public static bool NeedResetLDAP()
        {
            NormalizeBIWizard wizard = NormalizeBIWizard.GetInstance();
            SOLDERALogger.SETUP.DebugFormat("Group count:{0}", wizard.GroupRoleMaps.Count);
            // Cleared first so that a change list from an earlier run is not reused when the
            // mapping is unchanged or auth is not WINNLB.
            wizard.MyLDAP.currentLDAP.ChangedGroupRoleMap = null;
            // A new list replaces the old one. The same GroupRoleMap objects are then added, so
            // the config and the wizard share those objects.
            wizard.CurrentNormalizeConfig.NBI.NBIApplication.GroupRoleMaps = new List<GroupRoleMap>();
            bool hasAdmin = false;
            SOLDERALogger.SETUP.DebugFormat("Group 1count:{0}", wizard.GroupRoleMaps.Count);
            foreach (GroupRoleMap maps in wizard.GroupRoleMaps)
            {
                SOLDERALogger.SETUP.DebugFormat("Group:{0} AuthName:{1}", maps.GroupName, maps.AuthName);
                // The match is exact and case-sensitive, so only an AuthName of exactly "Admin"
                // counts.
                if (maps.AuthName == "Admin")
                {
                    hasAdmin = true;
                }

                wizard.CurrentNormalizeConfig.NBI.NBIApplication.GroupRoleMaps.Add(maps);
            }
            if (!hasAdmin)
            {
                //you have not configured any Normalize Group as Normalize Admin, pls configure at least one group to be admin
                wizard.ValidateMessage = string.Format(Common.GetValueFromXAML("not_choose_at_least_one_Administrator_on_the_Technopedia_Analyze_Role_columns"), "Welrotec User Console");
                return false;
            }

            // Change tracking applies only to WINNLB. For other auth types IsMappingChanged is
            // left as it was.
            if (wizard.UserAuthentication == ApplicationAuth.WINNLB)
            {
                // The mappings are compared through their serialized text, so any difference in
                // content or order counts as a change and triggers the detailed diff.
                if (wizard.SerilizeObject(wizard.CurrentNormalizeConfig.NBI.NBIApplication.LastGroupRoleMapping) != wizard.SerilizeObject(wizard.CurrentNormalizeConfig.NBI.NBIApplication.GroupRoleMaps))
                {
                    // IsMappingChanged is true only when the diff finds at least one added,
                    // deleted or reassigned group.
                    wizard.MyLDAP.currentLDAP.ChangedGroupRoleMap = GetChangedMapping();
                    if (wizard.MyLDAP.currentLDAP.ChangedGroupRoleMap.Count > 0)
                        wizard.IsMappingChanged = true;
                    else
                        wizard.IsMappingChanged = false;
                }
                else
                    wizard.IsMappingChanged = false;
            }
            return true;
        }

        /// <summary>
        /// foreach current mapping,check if the mapping record is exsit in last mapping record;
        /// if the mapping has been changed ,the result will be add list.
        /// foreach last mapping,check if the mapping record is exsit in current mapping record;
        /// if the mapping has be deleted,the result will be add list.
        /// return all record changed.
        /// </summary>
        private static List<string[]> GetChangedMapping()
        {
            //GroupName,AuthName
            NormalizeBIWizard wizard = NormalizeBIWizard.GetInstance();
            // Each entry is a triple { old group name, new group name, role }, with null standing
            // for a side that does not exist.
            List<string[]> resultList = new List<string[]>();
            // With no previous mapping the result is empty, even if groups are now mapped, because
            // both loops sit inside this condition.
            if (wizard.CurrentNormalizeConfig.NBI.NBIApplication.LastGroupRoleMapping != null && wizard.CurrentNormalizeConfig.NBI.NBIApplication.LastGroupRoleMapping.Count > 0)
            {
                if (wizard.CurrentNormalizeConfig.NBI.NBIApplication.GroupRoleMaps != null)
                {
                    foreach (GroupRoleMap currentMap in wizard.CurrentNormalizeConfig.NBI.NBIApplication.GroupRoleMaps)
                    {
                        bool isNotExist = true;
                        if (wizard.CurrentNormalizeConfig.NBI.NBIApplication.LastGroupRoleMapping != null)
                        {
                            foreach (GroupRoleMap lastMap in wizard.CurrentNormalizeConfig.NBI.NBIApplication.LastGroupRoleMapping)
                            {
                                //compare current map and last map ;if the groupname is same then judge if the authname is same;
                                //not same mean has be changed,otherwise compare the next record.
                                //only for added group compare is break.otherwise the next current group compare is lose because of last map has be fount.
                                if (String.Compare(currentMap.GroupName, lastMap.GroupName, true) == 0)
                                {
                                    isNotExist = false;
                                    // Group names match ignoring case. A matched group is reported
                                    // only if its AuthName differs, also ignoring case. For
                                    // example, Sales mapped from User to Admin gives { "Sales",
                                    // "Sales", "Admin" }.
                                    if (String.Compare(currentMap.AuthName, lastMap.AuthName, true) != 0)
                                    {
                                        resultList.Add(new string[] { lastMap.GroupName, currentMap.GroupName, currentMap.AuthName });
                                    }
                                    // Stops at the first name match, so only the first previous
                                    // mapping with that name is compared.
                                    break;
                                }
                            }
                        }
                        // A current group with no previous match is reported as added, for example
                        // { null, "Finance", "User" }.
                        if (isNotExist)
                        {
                            //use for the group which is be added.
                            resultList.Add(new string[] { 
									null, 
									currentMap.GroupName, 
									currentMap.AuthName
								});
                        }
                    }
                }
                // Second pass: every previous group missing from the current list is reported as
                // deleted, with its old role, for example { "Ops", null, "Admin" }.
                foreach (GroupRoleMap lastMap in wizard.CurrentNormalizeConfig.NBI.NBIApplication.LastGroupRoleMapping)
                {
                    bool isNotExist = true;
                    if (wizard.CurrentNormalizeConfig.NBI.NBIApplication.GroupRoleMaps != null)
                    {
                        foreach (GroupRoleMap currentMap in wizard.CurrentNormalizeConfig.NBI.NBIApplication.GroupRoleMaps)
                        {
                            //compare last map and current map ;if the groupname is same then the record has be exsit;otherwise the group is be deleted now;
                            if (String.Compare(currentMap.GroupName, lastMap.GroupName, true) == 0)
                            {
                                isNotExist = false;
                                break;
                            }
                        }
                    }
                    //use for the group which is be deleted.
                    if (isNotExist)
                    {
                        resultList.Add(new string[] { lastMap.GroupName, 
														null, 
														lastMap.AuthName 
													}
                        );
                    }
                }
            }
            return resultList;
        }

        /// <summary>
        /// IsConnect is cleared first and set true only after TestLDAPConnection succeeds, so a
        /// failure or an exception always leaves it false.
        /// </summary>
        public static bool ValidateLDAPCON()
        {
            try
            {
                NormalizeBIWizard.GetInstance().MyLDAP.IsConnect = false;
                if (!NormalizeBIBLL.TestLDAPConnection(NormalizeBIWizard.GetInstance().CurrentNormalizeConfig.NBI.NBIApplication.LDAP))
                {
                    NormalizeBIWizard.GetInstance().ValidateMessage = SOLDERA.NormalizeBI.ConfigurationWizard.I18N.Resource.ValidateClass_ValidateLDAPCON_Can_not_connect_LDAP_;
                    return false;
                }
            }
            catch (Exception ex)
            {
                SOLDERALogger.SETUP.Error("UI: ", ex);
                NormalizeBIWizard.GetInstance().ValidateMessage = ex.Message;
                return false;
            }
            NormalizeBIWizard.GetInstance().MyLDAP.IsConnect = true;
            return true;

        }

        /// <summary>
        /// Saves the certificate text to a temp file and imports it for the current LDAP settings.
        /// The result is tri-state: false when import fails over SSL, null when it fails without
        /// SSL, and otherwise the IsCertificateSucceed value already held, because a successful
        /// import does not assign it here.
        /// </summary>
        public static bool? RegisterCertificate(string cInfo, string Extension)
        {
            SOLDERALogger.SETUP.Info("Import LDAP/AD root CA certificate");
            // ImportingCertificate stays true during the import, and the finally block clears it
            // even after an exception.
            NormalizeBIWizard.GetInstance().MyLDAP.ImportingCertificate = true;
            try
            {
                // The file name comes from the language resource "CertificateFileName" plus the
                // given extension, placed in the temp path.
                string tempCertFile = NormalizeBIBLL.GetTempPath() + "\\" + LangManager.Instance.GetMessage("CertificateFileName") + Extension;
                if (!Directory.Exists(NormalizeBIBLL.GetTempPath()))
                {
                    Directory.CreateDirectory(NormalizeBIBLL.GetTempPath());
                }

                // Writes the text with the system default encoding, overwriting any earlier file
                // of the same name.
                File.WriteAllText(tempCertFile, cInfo, Encoding.Default);

                SOLDERALogger.SETUP.DebugFormat("Root CA certificate is saved temporarily. [{0}]", tempCertFile);
                if (!NormalizeBIBLL.ImportCertificate2Local(tempCertFile, NormalizeBIWizard.GetInstance().MyLDAP.currentLDAP))
                {
                    // Whether the LDAP connection uses SSL decides between false and null for a
                    // failed import. The exception handler below applies the same rule.
                    if (
                        NormalizeBIWizard.GetInstance().MyLDAP.IsSSL)
                        NormalizeBIWizard.GetInstance().MyLDAP.IsCertificateSucceed = false;
                    else
                        NormalizeBIWizard.GetInstance().MyLDAP.IsCertificateSucceed = null;
                }
                SOLDERALogger.SETUP.InfoFormat("Certificate is imported? [{0}]", NormalizeBIWizard.GetInstance().MyLDAP.IsCertificateSucceed);
            }
            catch (Exception ex)
            {

                if (
                    NormalizeBIWizard.GetInstance().MyLDAP.IsSSL)
                    NormalizeBIWizard.GetInstance().MyLDAP.IsCertificateSucceed = false;
                else
                    NormalizeBIWizard.GetInstance().MyLDAP.IsCertificateSucceed = null;
                NormalizeBIWizard.GetInstance().ValidateMessage = ex.Message;
                SOLDERALogger.SETUP.Error(LangManager.Instance.GetMessage("FailedtoimportCertificate"), ex);

            }
            finally
            {
                NormalizeBIWizard.GetInstance().MyLDAP.ImportingCertificate = false;
            }
            // Returns the field instead of a local, so callers see the same value the wizard
            // holds.
            return NormalizeBIWizard.GetInstance().MyLDAP.IsCertificateSucceed;
        }

        /// <summary>
        /// Looks up the groups of the LDAP account's own UserName. Success requires at least one
        /// group, and the outcome is stored on MyLDAP for the UI.
        /// </summary>
        private static bool ValidateGroup()
        {
            LDAP ldap = NormalizeBIWizard.GetInstance().MyLDAP;
            try
            {
                // A null result and an empty list are treated the same and both fail.
                List<string> groups = LDAPADUtil.GetLDAPGroup(ldap.currentLDAP, ldap.currentLDAP.UserName);
                ldap.GroupGetSuccess = groups != null && groups.Count > 0;
                if (!ldap.GroupGetSuccess)
                {
                    ldap.GroupErrorMessage = "Admin account not found. Check your populator settings or admin account and try again.";
                }
            }
            catch (Exception ex)
            {
                ldap.GroupErrorMessage = Resource.ValidateClass_ValidateGroup_The_test_user_cannot_be_found__Please_check_the_settings_and_try_again_;
                SOLDERALogger.SETUP.Error("Failed when verifying populator settings: ", ex);
                ldap.GroupGetSuccess = false;
            }
            return ldap.GroupGetSuccess;
        }

        /// <summary>
        /// Lists up to the limit passed, 50, with the "*" pattern and stores the list sorted. An
        /// empty list fails with a query message, and exceptions store their own message.
        /// </summary>
        private static bool ValidateUsers()
        {
            LDAP ldap = NormalizeBIWizard.GetInstance().MyLDAP;
            try
            {
                ldap.UserErrorMessage = "";
                ldap.UserList = LDAPADUtil.GetLDAPUserLimit(ldap.currentLDAP, 50, "*", 0);
                // Set true before the count check, so only an empty list or an exception makes it
                // false.
                ldap.UserGetSuccess = true;
                if (ldap.UserList.Count == 0)
                {
                    ldap.UserErrorMessage = Resource.ValidateClass_ValidateLDAP_Your_query_did_not_return_any_user;
                    ldap.UserGetSuccess = false;
                }

                // Sorts on the upper-cased name, which gives case-insensitive order. For example,
                // "bob", "Alice", "carl" become Alice, bob, carl.
                ldap.UserList = ldap.UserList.OrderBy(user => user.ToUpper()).ToList<string>();


            }
            catch (Exception ex)
            {
                ldap.UserErrorMessage = ex.Message;
                SOLDERALogger.SETUP.Error("Failed when verifying user search settings: ", ex);
                ldap.UserGetSuccess = false;
            }
            return ldap.UserGetSuccess;
        }

        /// <summary>
        /// Fails on an empty result or an exception, both with the same no-authority message, and
        /// stores the result on MyLDAP.
        /// </summary>
        private static bool ValidateAuthorities()
        {
            LDAP ldap = NormalizeBIWizard.GetInstance().MyLDAP;
            try
            {
                ldap.AuthoritiesErrorMessage = "";
                ldap.AuthoritiesGetSuccess = false;

                // The arguments 50 and "" are passed as they stand to GetLDAPAuthorities.
                ldap.AuthoritiesList = LDAPADUtil.GetLDAPAuthorities(ldap.currentLDAP, 50, "");

                if (ldap.AuthoritiesList.Count == 0)
                {
                    ldap.AuthoritiesErrorMessage = Resource.ValidateClass_ValidateLDAP_Your_query_did_not_return_any_authority;
                    ldap.AuthoritiesGetSuccess = false;
                    return false;
                }

                ldap.AuthoritiesGetSuccess = true;
            }
            catch (Exception ex)
            {
                ldap.AuthoritiesErrorMessage = Resource.ValidateClass_ValidateLDAP_Your_query_did_not_return_any_authority;
                SOLDERALogger.SETUP.Error("Failed when verifying authorities search settings: ", ex);
                ldap.AuthoritiesGetSuccess = false;
                return false;
            }
            return ldap.AuthoritiesGetSuccess;
        }

        /// <summary>
        /// After the connection test, runs the user, authority and group lookups in that order.
        /// Each is tried up to max times while it keeps failing. The first stage that still fails
        /// sets ValidateMessage and stops the chain.
        /// </summary>
        public static bool ValidateLDAP()
        {
            if (!ValidateLDAPCON())
            {
                return false;//ldap can not connect
            }

            // Each stage makes at most three attempts, with no pause between them.
            const int max = 3;
            LDAP ldap = NormalizeBIWizard.GetInstance().MyLDAP;
            int tCount;

            //SETUP users
            tCount = 0;
            // ValidateMessage is cleared before each attempt so only the last failure's text is
            // kept.
            do
            {
                NormalizeBIWizard.GetInstance().ValidateMessage = "";
                ValidateUsers();
                tCount++;
            } while (!ldap.UserGetSuccess && tCount < max);

            // The user lookup's own error message becomes the validation message.
            if (!ldap.UserGetSuccess)
            {
                NormalizeBIWizard.GetInstance().ValidateMessage = ldap.UserErrorMessage;
                return false;
            }


            //SETUP Authorities
            tCount = 0;
            do
            {
                NormalizeBIWizard.GetInstance().ValidateMessage = "";
                ValidateAuthorities();
                tCount++;
            } while (!ldap.AuthoritiesGetSuccess && tCount < max);
            if (!ldap.AuthoritiesGetSuccess)
            {
                // The message was cleared inside the loop, so this appends to an empty string and
                // leaves a leading space.
                NormalizeBIWizard.GetInstance().ValidateMessage += " " + ldap.AuthoritiesErrorMessage;
                return false;
            }

            //SETUP Group
            tCount = 0;
            // By this point both lists are non-empty, because each earlier stage succeeds only
            // when its list has entries, so ValidateGroup runs on every pass.
            do
            {
                NormalizeBIWizard.GetInstance().ValidateMessage = "";
                if (
                    NormalizeBIWizard.GetInstance().MyLDAP.UserList != null
                    && NormalizeBIWizard.GetInstance().MyLDAP.UserList.Count > 0
                    && NormalizeBIWizard.GetInstance().MyLDAP.AuthoritiesList != null
                    && NormalizeBIWizard.GetInstance().MyLDAP.AuthoritiesList.Count > 0
                    )
                {
                    ValidateGroup();
                }
                tCount++;
            } while (!ldap.GroupGetSuccess && tCount < max);

            if (!ldap.GroupGetSuccess)
            {
                // The group error is appended after the message text left from the loop.
                NormalizeBIWizard.GetInstance().ValidateMessage = NormalizeBIWizard.GetInstance().ValidateMessage + " " + ldap.GroupErrorMessage;
                return false;
            }

            return true;
        }

        /// <summary>
        /// Without the analyze license only IIS is checked. With it, the service account check runs
        /// first and IIS is checked only if that passes, because &amp;&amp; short-circuits.
        /// </summary>
        public static bool ValidateServiceIIS()
        {
            if (!NormalizeBIWizard.GetInstance().CurrentNormalizeConfig.NBI.ContainAnalyzeLicense)
            {
                return ValidateIIS();
            }

            return ValidateService() && ValidateIIS();
        }

        /// <summary>
        /// Chooses the account check by authentication type. Other auth types pass with no check.
        /// </summary>
        public static bool ValidateService()
        {
            try
            {
                // WIN auth tests the service account name and password against Windows.
                if (NormalizeBIWizard.GetInstance().UserAuthentication == ApplicationAuth.WIN)
                {
                    if (!WindowsUtil.TestNTAccount(NormalizeBIWizard.GetInstance().ServiceUserName, NormalizeBIWizard.GetInstance().ServicePassword))
                    {
                        //Username or password may"
                        NormalizeBIWizard.GetInstance().ValidateMessage = Common.GetValueFromXAML("uierr_ChooseServiceUser_TestNTAccount_The_windows_service_username_or_password_isn_t_correct__Please_check_your_account_in_your_domain_");
                        return false;
                    }
                }
                else if (NormalizeBIWizard.GetInstance().UserAuthentication == ApplicationAuth.WINNLB ||
                    NormalizeBIWizard.GetInstance().UserAuthentication == ApplicationAuth.AD ||
                    NormalizeBIWizard.GetInstance().UserAuthentication == ApplicationAuth.LDAP ||
                    NormalizeBIWizard.GetInstance().UserAuthentication == ApplicationAuth.CAC
                    )
                {
                    // Directory-based and CAC auth types instead require IsNBIAdminUser to accept
                    // the application settings.
                    if (!NormalizeBIBLL.IsNBIAdminUser(NormalizeBIWizard.GetInstance().CurrentNormalizeConfig.NBI.NBIApplication))
                    {
                        NormalizeBIWizard.GetInstance().ValidateMessage = Common.GetValueFromXAML("ServiceUserIsNotAdmin");
                        return false;
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                NormalizeBIWizard.GetInstance().ValidateMessage = ex.Message;
                SOLDERALogger.SETUP.Error("UI: ", ex);
                return false;
            }
        }

        /// <summary>
        /// Normalizes the CA thumbprints, rejects duplicates, and verifies the certificate against
        /// them. It then reads a user name from the certificate and requires that user to belong to
        /// at least one LDAP group. As a side effect it writes the extracted name into
        /// cacSetting.UserName.
        /// </summary>
        public static bool ValidateCAC(LDAPConfig ldap, CACConfig cacSetting)
        {
            try
            {
                List<string> caThumprints = new List<string>();
                // Blank thumbprints are skipped. The others are trimmed, upper-cased and stripped
                // of spaces, so up to three values are compared.
                if (!string.IsNullOrWhiteSpace(cacSetting.Thumprint1)) caThumprints.Add(cacSetting.Thumprint1.Trim().ToUpper().Replace(" ", ""));
                if (!string.IsNullOrWhiteSpace(cacSetting.Thumprint2)) caThumprints.Add(cacSetting.Thumprint2.Trim().ToUpper().Replace(" ", ""));
                if (!string.IsNullOrWhiteSpace(cacSetting.Thumprint3)) caThumprints.Add(cacSetting.Thumprint3.Trim().ToUpper().Replace(" ", ""));
                // Duplicates are found after normalization. For example, "ab cd" and "ABCD" both
                // become "ABCD" and are rejected.
                bool dupCA = caThumprints.GroupBy(i => i).Where(g => g.Count() > 1).Count() >= 1;
                if (dupCA)
                {
                    NormalizeBIWizard.GetInstance().ValidateMessage = "The CA Thumprints cannot be the same";
                    return false;
                }
                // The certificate is built from the UTF-8 bytes of CertificateContent. Content
                // that cannot be parsed throws CryptographicException, which is reported as
                // invalid certificate content.
                var bytes = System.Text.Encoding.UTF8.GetBytes(cacSetting.CertificateContent);
                var theCert = new X509Certificate2(bytes);
                string errMsg;
                // VerifyCert gets the normalized thumbprint list and supplies the error text when
                // it rejects the certificate.
                if (!CertificateUtil.VerifyCert(theCert, caThumprints, out errMsg))
                {
                    NormalizeBIWizard.GetInstance().ValidateMessage = errMsg;
                    return false;
                }
                // A UserAttribute of "userPrincipalName" in any letter case reads the UPN. Any
                // other value reads the simple name. The false argument takes the name from the
                // subject, not the issuer.
                if (cacSetting.UserAttribute.Equals("userPrincipalName", StringComparison.OrdinalIgnoreCase))
                {
                    cacSetting.UserName = theCert.GetNameInfo(X509NameType.UpnName, false);
                }
                else
                {
                    cacSetting.UserName = theCert.GetNameInfo(X509NameType.SimpleName, false);
                }
                SOLDERALogger.SETUP.InfoFormat("The user name in certificate is [{0}]", cacSetting.UserName);
                if (string.IsNullOrWhiteSpace(cacSetting.UserName))
                {
                    NormalizeBIWizard.GetInstance().ValidateMessage = string.Format("No value of {0} in the cerificate.", cacSetting.UserAttribute);
                    return false;
                }
                // The group lookup uses the LDAP config passed in and the name just read from the
                // certificate. A null or empty result fails.
                var groups = LDAPADUtil.GetLDAPGroupForUser(ldap, cacSetting.UserName);
                if (groups == null || groups.Count == 0)
                {
                    NormalizeBIWizard.GetInstance().ValidateMessage = "There is no group assigned to this certificate";
                    return false;
                }
                return true;
                
            }
            catch (CryptographicException ex)
            {
                // Parse and verification errors share one user-facing message, while the log keeps
                // the exception detail.
                SOLDERALogger.SETUP.Error("Error occurred when verifying CAC settings: ", ex);
                NormalizeBIWizard.GetInstance().ValidateMessage = "Invalid certificate content";
                return false;
            }
            catch (Exception ex)
            {
                SOLDERALogger.SETUP.Error("Error occurred when verifying CAC settings: ", ex);
                NormalizeBIWizard.GetInstance().ValidateMessage = ex.Message;
                return false;
            }
        }
    }
}
