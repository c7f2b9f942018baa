using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Xml;

namespace SOLDERA.NormalizeBI.ConfigurationWizard
{
    public delegate bool MyDelegate();

    /// <summary>A wizard step: its neighbours, its title, its validator and its data moves.</summary>
    public interface MyControls
    {
        UserControl NextStep { get; set; }
        UserControl PreStep { get; set; }
        string Title { get; set; }
        void SetValidateApi();
        void ReadProperty();
        bool SetProperty();
    }

    public static class Common
    {
        private static Dictionary<string, string> strings;

        /// <summary>A string of the XAML string dictionary shipped in the assembly (read as XML, so no WPF is needed).</summary>
        public static string GetValueFromXAML(string key)
        {
            if (strings == null)
            {
                XmlDocument doc = new XmlDocument();
                doc.Load(Assembly.GetExecutingAssembly().GetManifestResourceStream("Strings.xaml"));
                Dictionary<string, string> read = new Dictionary<string, string>();
                foreach (XmlElement e in doc.DocumentElement.ChildNodes.OfType<XmlElement>())
                    read[e.GetAttribute("Key", "http://schemas.microsoft.com/winfx/2006/xaml")] = e.InnerText;
                strings = read;
            }
            return strings[key];
        }

        public static string GetWizardTitle()
        {
            return string.Format(GetValueFromXAML("WizardTitle"), "Welrotec User Console");
        }
    }

    public static class NextValidate
    {
        /// <summary>False when any element inside has a validation error.</summary>
        public static bool IsValid(DependencyObject parent)
        {
            if (Validation.GetHasError(parent)) return false;
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
                if (!IsValid(VisualTreeHelper.GetChild(parent, i))) return false;
            return true;
        }
    }
}
