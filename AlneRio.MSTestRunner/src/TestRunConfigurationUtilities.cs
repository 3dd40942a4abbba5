/*
 * Searches for a test run settings file by walking from the output directory up through each
 * parent folder and trying both file names in every folder. The first file that exists wins. If
 * none exists up to the root, it returns null along with a warning text.
 */
using System.IO;

namespace AlneRio.MSTestRunner {

    public class TestRunConfigurationUtilities {
        static readonly string[] PossibleNames = new[] {
            "LocalTestRun.testrunconfig",
            "Local.testsettings"
        };

        public static string FindConfigurationFile(string outputDirectory, out string configWarning) {
            string folder = outputDirectory;
            while (folder != null) {
                foreach (string name in TestRunConfigurationUtilities.PossibleNames) {
                    string configFilename = Path.Combine(folder, name);
                    if (File.Exists(configFilename)) {
                        configWarning = null;
                        return configFilename;
                    }
                }
                // GetDirectoryName returns null at a root, which ends the loop.
                folder = Path.GetDirectoryName(folder);
            }
            configWarning =
                string.Format("Warning: Could not find 'LocalTestRun.testrunconfig' or 'Local.testsettings' under '{0}'.\r\n" + 
                "Solution relative deployment items will not be available.", 
                    outputDirectory);
            return null;
        }
    }
}
