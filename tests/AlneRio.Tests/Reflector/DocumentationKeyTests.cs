/*
 * Exercises an internal cref key type through reflection. This test assembly is loaded into an
 * assembly manager, and each sample cref is resolved to a declaration and turned back into the
 * same string. CrefSamples supplies one member of each cref kind used: type, constructor, method
 * with ref and array parameters, generic method, member of a generic nested type, indexer, field
 * and event.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Reflector.CodeModel;
using Reflector.StandIn;
using Xunit;

namespace AlneRio.Tests.Reflector
{
	/// <summary>
	/// AlneRio.Reflector's DocumentationKey (internal, reached by reflection): a cref resolved in Reflector's code model (here the
	/// stand-in's, over this assembly) and the cref of that declaration, which Go To Source Code sends to Visual Studio.
	/// </summary>
	public class DocumentationKeyTests
	{
		private static readonly Type DocumentationKey = Type.GetType("Reflector.Application.UserInterface.DocumentationKey, AlneRio.Reflector", true);

		private static object key(object value)
		{
			// The binding flags admit a non-public constructor; its one argument is either a cref
			// string or a declaration, so one type covers both directions.
			return Activator.CreateInstance(DocumentationKey, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, new object[] { value }, null);
		}

		private static IAssemblyManager browser()
		{
			AssemblyManager manager = new AssemblyManager();
			// A fresh manager per call keeps cases apart; only the assembly holding CrefSamples is
			// loaded.
			manager.Load(typeof(CrefSamples).Assembly.Location);
			return manager;
		}

		[Theory]
		[InlineData("T:AlneRio.Tests.Reflector.CrefSamples")]
		[InlineData("M:AlneRio.Tests.Reflector.CrefSamples.#ctor(System.Int32)")]
		[InlineData("M:AlneRio.Tests.Reflector.CrefSamples.Method(System.Int32,System.String@,System.Int32[])")]
		[InlineData("M:AlneRio.Tests.Reflector.CrefSamples.Generic``1(``0,System.Collections.Generic.List{``0})")]
		[InlineData("M:AlneRio.Tests.Reflector.CrefSamples.Nested`1.Inner(`0)")]
		[InlineData("P:AlneRio.Tests.Reflector.CrefSamples.Item(System.Int32)")]
		[InlineData("F:AlneRio.Tests.Reflector.CrefSamples.Field")]
		[InlineData("E:AlneRio.Tests.Reflector.CrefSamples.Changed")]
		public void Cref_ResolvesToTheDeclarationWhoseKeyIsThatCref(string cref)
		{
			object declaration = DocumentationKey.GetMethod("Resolve").Invoke(key(cref), new object[] { browser() });

			Assert.NotNull(declaration);
			// Round trip: the cref resolves to a declaration, and a key built from that
			// declaration must give back the same Identifier, e.g. "System.String@" for the ref
			// parameter.
			Assert.Equal(cref, DocumentationKey.GetProperty("Identifier").GetValue(key(declaration)));
		}

		[Fact]
		public void Cref_OfAMemberNotInTheAssemblies_ResolvesToNothing()
		{
			// CrefSamples exists but has no member named Missing, so Resolve gives null rather
			// than throwing.
			Assert.Null(DocumentationKey.GetMethod("Resolve").Invoke(key("M:AlneRio.Tests.Reflector.CrefSamples.Missing"), new object[] { browser() }));
		}
	}

	public class CrefSamples
	{
		public int Field;
		public event EventHandler Changed;

		public CrefSamples(int value)
		{
		}

		public string this[int index] { get { return null; } }

		public void Method(int a, ref string b, int[] c)
		{
		}

		public T Generic<T>(T value, List<T> values)
		{
			return value;
		}

		public class Nested<T>
		{
			public void Inner(T value)
			{
			}
		}
	}
}
