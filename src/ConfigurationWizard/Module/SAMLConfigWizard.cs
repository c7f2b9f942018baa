/*
 * Wraps a SAML configuration model for one wizard page, exposing its fields as bindable properties
 * and validating them through the IDataErrorInfo indexer. Each property setter writes straight
 * into the wrapped model, trimming strings, and then raises a change notification. When the
 * indexer checks a field, it also sets the shared wizard's NextEnable flag. As a result, Next is
 * enabled only while all six required text fields are non-blank.
 */
using System;
using System.ComponentModel;
using System.Security.Cryptography.X509Certificates;
using System.ServiceModel;
using System.ServiceModel.Security;

namespace SOLDERA.NormalizeBI.ConfigurationWizard.Module
{
    /// <summary>
    /// View model for the SAML step; the data-error indexer is where both field validation and
    /// wizard navigation gating happen.
    /// </summary>
    public class SAMLConfigWizard : PropertyChangedBase, IDataErrorInfo
    {
        /// <summary>
        /// The wrapped model that every property reads and writes directly; if it is null, any
        /// property access throws.
        /// </summary>
        private bms.Common.Model.SAMLConfig currentSAML;

        /// <summary>
        /// Keeps the given model without checking it, so edits made through this wizard land in
        /// that model.
        /// </summary>
        public SAMLConfigWizard(bms.Common.Model.SAMLConfig currentSAML)
        {
            this.currentSAML = currentSAML;
        }
        /// <summary>
        /// Nothing in this class assigns Error; per-field messages come only from the indexer.
        /// </summary>
        public string Error { get; set; }
        /// <summary>
        /// Returns the localized "NullWarning" template filled with the field name when that field
        /// is blank, otherwise null. For example, with Issuer set to "   ", IsNullOrWhiteSpace is
        /// true, so the message names "Issuer".
        /// </summary>
        public string this[string property]
        {
            get
            {
                string errorString = null;
                switch (property)
                {
                    case "IdPMetadata":
                        {
                            if (string.IsNullOrWhiteSpace(IdPMetadata))
                                errorString = String.Format(Common.GetValueFromXAML("NullWarning"), "IdPMetadata");
                            break;
                        }
                    case "Issuer":
                        {
                            if (string.IsNullOrWhiteSpace(Issuer))
                                errorString = String.Format(Common.GetValueFromXAML("NullWarning"), "Issuer");
                            break;
                        }
                    case "SingleSignOnDestination":
                        {
                            if (string.IsNullOrWhiteSpace(SingleSignOnDestination))
                                errorString = String.Format(Common.GetValueFromXAML("NullWarning"), "SingleSignOnDestination");
                            break;
                        }
                    case "SingleLogoutDestination":
                        {
                            if (string.IsNullOrWhiteSpace(SingleLogoutDestination))
                                errorString = String.Format(Common.GetValueFromXAML("NullWarning"), "SingleLogoutDestination");
                            break;
                        }
                    case "SigningCertificatePassword":
                        {
                            if (string.IsNullOrWhiteSpace(SigningCertificatePassword))
                                errorString = String.Format(Common.GetValueFromXAML("NullWarning"), "SigningCertificatePassword");
                            break;
                        }

                    case "SigningCertificateFile":
                        {
                            if (string.IsNullOrWhiteSpace(SigningCertificateFile))
                                errorString = String.Format(Common.GetValueFromXAML("NullWarning"), "SigningCertificateFile");
                            break;
                        }
                    default:
                        {
                            // Only the six required fields are recognized here; asking about any
                            // other name, such as SAMLEnabled or InternalUser, throws, so
                            // validation may only be requested for those six.
                            throw new ArgumentException("Unrecognized property: " + property);
                        }
                }
                // A passing field is not enough to enable Next, because other fields may still be
                // blank. For example, if Issuer is filled but IdPMetadata is empty, errorString is
                // null, CheckAll returns false, and NextEnable becomes false.
                if (string.IsNullOrWhiteSpace(errorString))
                    if (CheckAll())
                        NormalizeBIWizard.GetInstance().NextEnable = true;
                    else
                    {
                        NormalizeBIWizard.GetInstance().NextEnable = false;
                    }
                else
                {
                    NormalizeBIWizard.GetInstance().NextEnable = false;
                }

                return errorString;
            }
        }

        /// <summary>
        /// True only when all six required strings are non-blank; it mirrors the indexer's cases,
        /// so a new required field must be added in both places.
        /// </summary>
        private bool CheckAll()
        {
            return !string.IsNullOrWhiteSpace(Issuer) && !string.IsNullOrWhiteSpace(IdPMetadata) && !string.IsNullOrWhiteSpace(SingleLogoutDestination) && !string.IsNullOrWhiteSpace(SingleSignOnDestination) && !string.IsNullOrWhiteSpace(SigningCertificateFile) && !string.IsNullOrWhiteSpace(SigningCertificatePassword);
        }

        public string IdPMetadata
        {
            get { return currentSAML.IdPMetadata; }
            set
            {
                // Calling Trim means a null value throws before the model changes, and surrounding
                // whitespace is never stored.
                currentSAML.IdPMetadata = value.Trim();
                // The change notification lets a bound view re-read the value and re-run
                // validation, which re-evaluates NextEnable.
                this.NotifyPropertyChanged(p => p.IdPMetadata);
            }
        }
        public bool SAMLEnabled
        {
            get { return currentSAML.SAMLEnabled; }
            set
            {
                // A plain flag with no trimming, and it never affects whether Next is enabled.
                currentSAML.SAMLEnabled = value;
                this.NotifyPropertyChanged(p => p.SAMLEnabled);
            }
        }
        public string Issuer
        {
            get { return currentSAML.Issuer; }
            set
            {
                currentSAML.Issuer = value.Trim();
                this.NotifyPropertyChanged(p => p.Issuer);
            }
        }
        public string SingleSignOnDestination
        {
            get { return currentSAML.SingleSignOnDestination; }
            set
            {
                currentSAML.SingleSignOnDestination = value.Trim();
                this.NotifyPropertyChanged(p => p.SingleSignOnDestination);
            }
        }

        public string InternalUser
        {
            get { return currentSAML.InternalUser; }
            set
            {
                // Optional as far as this wizard is concerned: neither the indexer nor CheckAll
                // looks at it.
                currentSAML.InternalUser = value.Trim();
                this.NotifyPropertyChanged(p => p.InternalUser);
            }
        }
        public string InternalUserPassword
        {
            get { return currentSAML.InternalUserPassword; }
            set
            {
                // Trimmed like the other strings, so leading or trailing spaces typed into the
                // password are dropped.
                currentSAML.InternalUserPassword = value.Trim();
                this.NotifyPropertyChanged(p => p.InternalUserPassword);
            }
        }
        public string IdpSingleSignOnServiceLocation
        {
            get { return currentSAML.IdpSingleSignOnServiceLocation; }
            set
            {
                // Stored without validation; a blank value does not block the Next step.
                currentSAML.IdpSingleSignOnServiceLocation = value.Trim();
                this.NotifyPropertyChanged(p => p.IdpSingleSignOnServiceLocation);
            }
        }
        public string SingleLogoutDestination
        {
            get { return currentSAML.SingleLogoutDestination; }
            set
            {
                currentSAML.SingleLogoutDestination = value.Trim();
                this.NotifyPropertyChanged(p => p.SingleLogoutDestination);
            }
        }
        public string SigningCertificatePassword
        {
            get { return currentSAML.SigningCertificatePassword; }
            set
            {
                // Required by CheckAll; trimming means a password made only of spaces counts as
                // blank and keeps Next disabled.
                currentSAML.SigningCertificatePassword = value.Trim();
                this.NotifyPropertyChanged(p => p.SigningCertificatePassword);
            }
        }
        public string SigningCertificateFile
        {
            get { return currentSAML.SigningCertificateFile; }
            set
            {
                // Only the file path text is stored and checked for blankness; this class never
                // opens or reads the file.
                currentSAML.SigningCertificateFile = value.Trim();
                this.NotifyPropertyChanged(p => p.SigningCertificateFile);
            }
        }
        public string SignatureAlgorithm
        {
            get { return currentSAML.SignatureAlgorithm; }
            set
            {
                // Any non-null string is accepted and trimmed; its content is not checked against
                // a list of algorithms.
                currentSAML.SignatureAlgorithm = value.Trim();
                this.NotifyPropertyChanged(p => p.SignatureAlgorithm);
            }
        }
        public X509CertificateValidationMode CertificateValidationMode
        {
            get { return currentSAML.CertificateValidationMode; }
            set
            {
                // The enum value is passed through unvalidated, the same as RevocationMode below.
                currentSAML.CertificateValidationMode = value;
                this.NotifyPropertyChanged(p => p.CertificateValidationMode);
            }
        }
        public X509RevocationMode RevocationMode
        {
            get { return currentSAML.RevocationMode; }
            set
            {
                currentSAML.RevocationMode = value;
                this.NotifyPropertyChanged(p => p.RevocationMode);
            }
        }
    }
}
