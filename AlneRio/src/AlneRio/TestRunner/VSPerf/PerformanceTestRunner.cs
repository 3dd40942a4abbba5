/*
 * Gives the VSPerfTestRunner base its trace-profiling settings. For each supported dteVersion
 * string it writes CLR profiler environment variables into the given dictionary, choosing a
 * profiler CLSID and turning off the GC, line and interaction profiling flags that version's case
 * lists. VSInstr gets only the assembly path, and VSPerfCmd starts in TRACE mode, writing to the
 * given output file.
 */
using System;
using System.Collections.Specialized;

namespace AlneRio.TestRunner.VSPerf
{
    public class PerformanceTestRunner : VSPerfTestRunner
    {
        public PerformanceTestRunner() : base("vsp") { }

        protected override void SetEnvironmentVariables(string dteVersion, StringDictionary environmentVariables)
        {
            // Matches exact strings, so values such as "10" or "10.0.0" fall through to the
            // default case.
            switch (dteVersion)
            {
                case "8.0":
                    environmentVariables["COR_ENABLE_PROFILING"] = "1";					
                    environmentVariables["COR_PROFILER"] = "{b21542ea-98d7-4704-a4c9-73fd1e54203d}";					
                    environmentVariables["COR_GC_PROFILING"] = "0";
                    break;
                case "9.0":
                    environmentVariables["COR_ENABLE_PROFILING"] =	"1";
                    environmentVariables["COR_PROFILER"] =			"{6468ec6c-94bd-40d3-bd93-4414565dafbf}";
                    environmentVariables["COR_LINE_PROFILING"] =	"0";
                    environmentVariables["COR_GC_PROFILING"] =		"0";
                    break;
                case "10.0":
                    environmentVariables["COR_ENABLE_PROFILING"] =	"1";
                    environmentVariables["COR_PROFILER"] =			"{09547427-F119-4a1f-A5B2-3D866632EFE0}";
                    environmentVariables["COR_LINE_PROFILING"] =	"0";
                    environmentVariables["COR_INTERACTION_PROFILING"] = "0";
                    environmentVariables["COR_GC_PROFILING"] =		"0";
                    break;
                // Any other version string, null included, throws, so no profiler setup happens
                // outside these three versions.
                default:
                    throw new Exception("Unsupported Visual Studio version: " + dteVersion);
            }
        }

        protected override string[] GetVSInstrArguments(string assemblyFile)
        {
            // Unlike the coverage runner, no mode flag follows the assembly path here.
            return new string[] { assemblyFile };
        }

        protected override string[] GetVSPerfCmdArguments(string coverageFile)
        {
            return new string[] { "/START:TRACE", "/OUTPUT:" + coverageFile };
        }
    }
}
