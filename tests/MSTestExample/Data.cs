/*
 * Adds runs once for each row of Rows.csv, taken in sequential order. Each run reads the A, B and
 * Sum columns as strings, parses them and asserts that Sum equals A + B.
 */
using System;
using Microsoft.VisualStudio.TestTools.UnitTesting;

namespace MSTestExample.Data
{
	[TestClass]
	public class Rows
	{
		public TestContext TestContext { get; set; }

		[TestMethod, DataSource("Microsoft.VisualStudio.TestTools.DataSource.CSV", "|DataDirectory|\\Rows.csv", "Rows#csv", DataAccessMethod.Sequential)]
		public void Adds()
		{
			// int.Parse throws FormatException on a cell that isn't a number.
			int a = int.Parse((string)TestContext.DataRow["A"]);
			int b = int.Parse((string)TestContext.DataRow["B"]);
			Assert.AreEqual(int.Parse((string)TestContext.DataRow["Sum"]), a + b);
		}
	}
}
