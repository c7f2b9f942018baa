/*
 * Implements the licence step as one shared instance. Its Next runs the licence check and then
 * links the service step in after it, so Back from that step returns here.
 */
using System.Windows.Controls;

namespace SOLDERA.NormalizeBI.ConfigurationWizard.Steps
{
    /// <summary>Checks the installed licence before the IIS step.</summary>
    public partial class License : UserControl, MyControls
    {
        private static License _instance;

        public static License GetLicense()
        {
            if (_instance == null)
                _instance = new License();
            return _instance;
        }

        private License()
        {
            InitializeComponent();
            Title = "License";
            SubTitle.Text = "Next checks the license of Welrotec User Console.";
        }

        public UserControl NextStep { get; set; }
        public UserControl PreStep { get; set; }
        public string Title { get; set; }

        public void SetValidateApi()
        {
            ValidateClass.vd = ValidateClass.ValidateLicense;
        }

        public void ReadProperty()
        {
        }

        public bool SetProperty()
        {
            // The next step is linked only when Next succeeds, and its PreStep is pointed back
            // here. The result is always true, so only the check can hold this step.
            NextStep = ServiceWhenSAMLEnabled.GetService();
            ServiceWhenSAMLEnabled.GetService().PreStep = this;
            return true;
        }
    }
}
