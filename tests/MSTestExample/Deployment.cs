using System;
using System.IO;
using Microsoft.VisualStudio.TestTools.UnitTesting;

namespace MSTestExample.Deployment
{
	// Deployment items: Deployed.txt sits beside Local.testsettings (the run configuration the MSTest runner looks for above the test
	// folder), not in bin/; the run copies it into the test folder for the test and deletes it afterwards.
	[TestClass]
	public class Deployed
	{
		[TestMethod, DeploymentItem("Deployed.txt")]
		public void ReadsTheDeployedItem()
		{
			Console.WriteLine(File.ReadAllText("Deployed.txt").Trim());
		}
	}
}
