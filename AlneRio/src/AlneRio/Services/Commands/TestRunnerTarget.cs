/*
 * Command that starts a test run through the VSTestRunner service with the configured runner name,
 * which may be null, optionally rerunning the last test targets. QueryStatus disables it during a
 * run, or, for the rerun variant, when there are no last targets. Available decides whether it is
 * offered at all, based on the runner's registration and, for dynamic runners, their own report.
 */
using System;
using EnvDTE;
using System.ComponentModel;

using TortaTec.ManagedAddIns;
using AlneRio.Services.TestRunner;
using AlneRio.TestRunner.Framework;
using System.Diagnostics;

namespace AlneRio.Services.Commands
{
    public class TestRunnerTarget : Component, IDTCommandTarget, IDynamicCommand
    {
        private string testRunnerName;
        private bool runLastTargets;

        public TestRunnerTarget(string testRunner, bool runLastTargets) 
        {
            this.testRunnerName = testRunner;
            this.runLastTargets = runLastTargets;
        }
        
        public void Exec(string CmdName, vsCommandExecOption ExecuteOption, ref object VariantIn, ref object VariantOut, ref bool handled) 
        {
            VSTestRunner testRunner = (VSTestRunner)GetService(typeof(VSTestRunner));

            testRunner.Start(testRunnerName, runLastTargets);

            handled = true;
        }

        public void QueryStatus(string CmdName, EnvDTE.vsCommandStatusTextWanted NeededText, ref EnvDTE.vsCommandStatus StatusOption, ref object CommandText) 
        {
            VSTestRunner testRunner = (VSTestRunner)GetService(typeof(VSTestRunner));
            // While a run is in progress the command stays supported but is disabled.
            if (!testRunner.IsTesting) 
            {
                if (runLastTargets)
                {
                    TestTargetService testTargetService = (TestTargetService)GetService(typeof(TestTargetService));
                    TestTarget[] lastTestTargets = testTargetService.FindLastTestTargets();
                    // Only null counts as "no last targets"; an empty array still enables the
                    // command.
                    if (lastTestTargets == null)
                    {
                        // Nothing to do
                        StatusOption = vsCommandStatus.vsCommandStatusSupported;
                        return;
                    }
                }

                StatusOption = vsCommandStatus.vsCommandStatusSupported | vsCommandStatus.vsCommandStatusEnabled;
            }
            else 
            {
                StatusOption = vsCommandStatus.vsCommandStatusSupported;
            }
        }

        public bool Available
        {
            get
            {
                TestRunnersService testRunnersService = (TestRunnersService)GetService(typeof(TestRunnersService));
                if (testRunnersService == null)
                {
                    Trace.WriteLine("Couldn't find 'TestRunnersService'");
                    return false;
                }

                // A null name needs no lookup and is available as soon as the service exists.
                if (testRunnerName == null) return true;
				
				ITestRunner testRunner = testRunnersService.GetTestRunner(testRunnerName);

                if (testRunner == null) return false;
				
				IDynamicTestRunner dynamicTestRunner = testRunner as IDynamicTestRunner;				
				
				// Runners that are not dynamic are available simply because they are registered.
				if (dynamicTestRunner == null) return true;

				// Exceptions from the runner's own check are traced and treated as unavailable.
				try
				{
					return dynamicTestRunner.Available;
				}
				catch (Exception ex)
				{
					Trace.WriteLine(ex);
					return false;
				}
            }
        }
    }
}
