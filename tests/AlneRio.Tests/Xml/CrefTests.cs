/*
 * These tests check member crefs: building one from a MethodInfo, parsing its parameter list, and
 * finding the member again in an assembly. They use this file's own nested Outer and Inner classes
 * as targets. The last test checks that a missing member and a namespace both throw.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using TortaTec.Xml.Documentation;
using Xunit;

namespace AlneRio.Tests.Xml
{
	// A cref is how the add-in names the test to run; the test process turns it back into a member.
	public class CrefTests
	{
		/// <summary>
		/// Two levels of nesting check that nested type names are joined with dots in a cref.
		/// </summary>
		public class Outer
		{
			public class Inner
			{
				public void Add(int a, string b) { }
				public void Add(int a) { }
				/// <summary>
				/// The generic and two-dimensional parameters put commas inside single parameter
				/// types.
				/// </summary>
				public void Put(Dictionary<string, List<int>> map, int[,] grid) { }
			}
		}

		/// <summary>
		/// Crefs are resolved against this test assembly, which holds Outer.Inner.
		/// </summary>
		static readonly Assembly assembly = typeof(CrefTests).Assembly;

		[Fact]
		public void MethodCrefFindsTheOverloadAndRoundTrips()
		{
			MethodInfo method = typeof(Outer.Inner).GetMethod("Add", new[] { typeof(int), typeof(string) });
			string cref = MemberInfoUtilities.GetNameForMember(method);

			// The parameter types in the cref pick out the two-argument Add overload.
			Assert.Equal("M:AlneRio.Tests.Xml.CrefTests.Outer.Inner.Add(System.Int32,System.String)", cref);
			Assert.Same(method, MemberInfoUtilities.FindMemberInfo(assembly, cref));
		}

		[Fact]
		public void CommasInsideAParameterTypeDontSplitIt()
		{
			string cref = MemberInfoUtilities.GetNameForMember(typeof(Outer.Inner).GetMethod("Put"));

			// Generic arguments appear in braces and the 2D array as [0:,0:], so the cref must
			// split into exactly two parameters despite its inner commas.
			Assert.Equal(new[] { "System.Collections.Generic.Dictionary{System.String,System.Collections.Generic.List{System.Int32}}", "System.Int32[0:,0:]" },
				XmlDocumentationUtilities.ParseXmlName(cref).Parameters);
		}

		[Fact]
		public void NestedTypeIsFoundThroughItsDottedName()
		{
			Assert.Same(typeof(Outer.Inner), MemberInfoUtilities.FindMemberInfo(assembly, "T:AlneRio.Tests.Xml.CrefTests.Outer.Inner"));
		}

		[Fact]
		public void UnknownMemberAndNamespaceThrow()
		{
			Assert.ThrowsAny<Exception>(() => MemberInfoUtilities.FindMemberInfo(assembly, "M:AlneRio.Tests.Xml.CrefTests.Outer.Inner.Missing"));
			// A namespace cref names no member, so it must throw as well.
			Assert.ThrowsAny<Exception>(() => MemberInfoUtilities.FindMemberInfo(assembly, "N:AlneRio.Tests.Xml"));
		}
	}
}
