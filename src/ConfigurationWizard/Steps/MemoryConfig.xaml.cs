/*
 * Implements the memory step as one shared instance bound to the wizard's MemoryModule. Its
 * NextStep is not set here, and MainWindow treats a null NextStep as the end: once this step's
 * SetProperty returns true, the wizard saves the configuration and closes.
 */
using System.Windows.Controls;
using SOLDERA.NormalizeBI.ConfigurationWizard.Classes;
using SOLDERA.NormalizeBI.ConfigurationWizard.Module;
using SOLDERA.NormalizeBI.ConfigurationWizard.Util;

namespace SOLDERA.NormalizeBI.ConfigurationWizard.Steps
{
    /// <summary>The last step: memory for the User Console and its search service.</summary>
    public partial class MemoryConfig : UserControl, MyControls
    {
        private static MemoryConfig _instance;

        public static MemoryConfig GetInstance()
        {
            if (_instance == null)
                _instance = new MemoryConfig();
            return _instance;
        }

        private MemoryConfig()
        {
            // The data context is set before InitializeComponent so the bindings resolve against
            // the module from the start.
            DataContext = NormalizeBIWizard.GetInstance().Memory_Module;
            InitializeComponent();
            Title = "Memory";
        }

        public UserControl NextStep { get; set; }
        public UserControl PreStep { get; set; }
        public string Title { get; set; }

        public void SetValidateApi()
        {
            ValidateClass.vd = ValidateClass.ValidateMemory;
        }

        public void ReadProperty()
        {
        }

        /// <summary>A size that passes with a warning is shown before the wizard ends.</summary>
        public bool SetProperty()
        {
            // A warning does not stop the step: the message is shown modally and the result is
            // still true.
            if (!string.IsNullOrEmpty(MemoryModule.WarnMessage))
                new Message(Common.GetWizardTitle(), MemoryModule.WarnMessage, MessageBoxType.OK).ShowDialog();
            return true;
        }
    }
}
