/*
 * Gives the VSPerfTestRunner base its coverage settings: no extra environment variables, a
 * /COVERAGE flag after the assembly path for VSInstr, and /START:COVERAGE with an /OUTPUT path for
 * VSPerfCmd.
 */
using System.Collections.Specialized;

namespace AlneRio.TestRunner.VSPerf
{
    public class CoverageTestRunner : VSPerfTestRunner
    {
        public CoverageTestRunner() : base("coverage") { }

        /// <summary>
        /// Left empty, so coverage runs add nothing to the dictionary the base passes in, whatever
        /// dteVersion holds.
        /// </summary>
        protected override void SetEnvironmentVariables(string dteVersion, StringDictionary environmentVariables)
        {
        }

        protected override string[] GetVSInstrArguments(string assemblyFile)
        {
            return new string[] { assemblyFile, "/COVERAGE" };
        }

        protected override string[] GetVSPerfCmdArguments(string coverageFile)
        {
            return new string[] { "/START:COVERAGE", "/OUTPUT:" + coverageFile };
        }
    }
}
