/*
 * Attribute holding one Type, which the constructor sets and TestRunnerType can read or replace
 * afterwards.
 */
using System;

namespace AlneRio.Framework
{
	public class CustomTestRunnerAttribute : Attribute
	{
		private Type testRunnerType;
		public CustomTestRunnerAttribute(Type testRunnerType) => TestRunnerType = testRunnerType;
		public Type TestRunnerType
		{
			get { return testRunnerType; }
			set { testRunnerType = value; }
		}
	}
}
