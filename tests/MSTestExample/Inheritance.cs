/*
 * The abstract base, which has no TestClass attribute, supplies a TestInitialize and a test method
 * that DerivedTests inherits alongside its own.
 */
using System;
using Microsoft.VisualStudio.TestTools.UnitTesting;

namespace MSTestExample.Inheritance
{
	public abstract class BaseTests
	{
		[TestInitialize]
		public void BaseInitialize()
		{
			Console.WriteLine("BaseInitialize");
		}

		[TestMethod]
		public void Inherited()
		{
			// GetType() gives the running class, so this prints "Inherited in DerivedTests".
			Console.WriteLine("Inherited in " + GetType().Name);
		}
	}

	[TestClass]
	public class DerivedTests : BaseTests
	{
		[TestInitialize]
		public void DerivedInitialize()
		{
			Console.WriteLine("DerivedInitialize");
		}

		[TestMethod]
		public void Own()
		{
		}
	}
}
