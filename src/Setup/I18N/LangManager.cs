/*
 * Serves messages through one shared instance, passing each key straight to
 * Common.GetValueFromXAML and returning its result.
 */
using SOLDERA.NormalizeBI.ConfigurationWizard;

namespace SOLDERA.NormalizeBI.Setup.I18N
{
    public class LangManager
    {
        public static readonly LangManager Instance = new LangManager();

        public string GetMessage(string key)
        {
            return Common.GetValueFromXAML(key);
        }
    }
}
