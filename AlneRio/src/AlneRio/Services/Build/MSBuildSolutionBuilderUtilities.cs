/*
 * Builds an ISolutionBuilder at run time without a compile-time reference to the factory's
 * assembly. It loads the factory type by its assembly-qualified name, looks up its static Create
 * overload that takes a DTE, an OutputWindowPane and TaskItems, and invokes it with the given
 * arguments.
 */
using System;
using System.ComponentModel.Design;
using System.Reflection;
using EnvDTE;
using AlneRio.Services.TestRunner;
using System.Security.Permissions;

namespace AlneRio.Services.Build
{
	public class MSBuildSolutionBuilderUtilities
	{
		public static ISolutionBuilder Create( DTE dte, OutputWindowPane outputWindowPane, TaskItems taskItems )
		{
			// Passing true makes a missing type or assembly throw here instead of returning null.
			Type factoryType = Type.GetType( "AlneRio.Services.Build.MSBuildSolutionBuilderFactory, AlneRio.Services.2.0", true );
			// The parameter types pick one Create overload, and the null target means Create must
			// be static.
			return (ISolutionBuilder)factoryType.GetMethod( "Create", new Type[] { typeof( DTE ), typeof( OutputWindowPane ), typeof( TaskItems ) } ).
				Invoke( null, new object[] { dte, outputWindowPane, taskItems } );
		}
	}
}
