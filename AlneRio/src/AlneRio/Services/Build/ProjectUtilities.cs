/*
 * Decides whether a project in the open solution needs building, using the solution and solution
 * build manager services that the constructor gets once from the DTE object. A project needs
 * building if its active configuration fails the up-to-date check, or if any project it references
 * needs building, so one stale project marks every project that depends on it. Answers are cached
 * by project unique name for the life of the instance.
 */
namespace AlneRio.Services.Build {
using System;
using System.Collections;
using System.Runtime.InteropServices;

using EnvDTE;

using IVsHierarchy=Microsoft.VisualStudio.Shell.Interop.IVsHierarchy;
using IVsBuildableProjectCfg=Microsoft.VisualStudio.Shell.Interop.IVsBuildableProjectCfg;
using IVsSolution=Microsoft.VisualStudio.Shell.Interop.IVsSolution;
using IVsSolutionBuildManager=Microsoft.VisualStudio.Shell.Interop.IVsSolutionBuildManager;
using IVsProjectCfg2=Microsoft.VisualStudio.Shell.Interop.IVsProjectCfg2;
using SVsSolution=Microsoft.VisualStudio.Shell.Interop.SVsSolution;
using SVsSolutionBuildManager=Microsoft.VisualStudio.Shell.Interop.SVsSolutionBuildManager;

public class ProjectUtilities {
	/// <summary>
	/// Retrieve a service implemented by the VS environment based
	/// on the type of service.
	/// </summary>
	/// <param name="serviceProvider">Service provider from DTE.</param>
	/// <param name="serviceType">Service type.</param>
	/// <returns>Requested service.</returns>
	static object getService(Microsoft.VisualStudio.OLE.Interop.IServiceProvider serviceProvider, Type serviceType) {
		// The service is looked up by the GUID of the service type and a fixed interface ID. The
		// returned pointer is wrapped as a runtime object, then released once, because the wrapper
		// holds its own reference.
		Guid sid = serviceType.GUID;
		Guid iid = Guid.Parse("00000000-0000-0000-C000-000000000046");
		IntPtr ppvObject; // receives an IUnknown pointer pointing to the interface described by riid
		serviceProvider.QueryService(ref sid, ref iid, out ppvObject);
		object service = Marshal.GetObjectForIUnknown(ppvObject);
		Marshal.Release(ppvObject);
		return service;
	}
	Microsoft.VisualStudio.OLE.Interop.IServiceProvider serviceProvider;
	IVsSolution solution;
	IVsSolutionBuildManager solutionBuildManager;

	public ProjectUtilities(DTE dte) {
		serviceProvider = (Microsoft.VisualStudio.OLE.Interop.IServiceProvider)dte;
		solution = (IVsSolution)getService(serviceProvider, typeof(SVsSolution));
		solutionBuildManager = (IVsSolutionBuildManager)getService(serviceProvider, typeof(SVsSolutionBuildManager));
	}

	/// <summary>
	/// Maps a project unique name to a boxed bool. A missing key reads as null, which tells a cache
	/// miss apart from a cached false. Entries are never removed.
	/// </summary>
	IDictionary isBuildRequiredCache = new Hashtable();

	public bool IsBuildRequired(Project project) {
		return cachingIsBuildRequired(project);
	}

	bool cachingIsBuildRequired(Project project) {
		string key = project.UniqueName;
		object cachedResult = isBuildRequiredCache[key];

		if(cachedResult != null) return (bool)cachedResult;

		bool result = isBuildRequired(project);
		isBuildRequiredCache[key] = result;

		return result;
	}

	bool isBuildRequired(Project project) {
		if(!isUpToDate(project)) return true;

		VSLangProj.VSProject vsproject = project.Object as VSLangProj.VSProject;
		if(vsproject == null) return false;

		// Only references backed by a project in the solution have a SourceProject, so other
		// references are skipped. Recursing through the caching method checks a shared dependency
		// only once.
		foreach(VSLangProj.Reference reference in vsproject.References) {
			EnvDTE.Project childProject = reference.SourceProject;
			if(childProject == null) continue;

			if(cachingIsBuildRequired(childProject)) return true;
		}

		return false;
	}

	bool isUpToDate(Project project) {
		IVsHierarchy hierarchy = null;
		ErrorHandler.ThrowOnFailure(solution.GetProjectOfUniqueName(project.UniqueName, out hierarchy));

		IVsProjectCfg2[] cfgArray = new IVsProjectCfg2[1];
		ErrorHandler.ThrowOnFailure(solutionBuildManager.FindActiveProjectCfg(IntPtr.Zero, IntPtr.Zero, hierarchy, cfgArray));

		IVsProjectCfg2 projectCfg = cfgArray[0];
		// A missing active or buildable configuration counts as up to date, so such a project
		// never forces a build by itself.
		if(projectCfg == null) return true;

		IVsBuildableProjectCfg buildableCfg;
		ErrorHandler.ThrowOnFailure(projectCfg.get_BuildableProjectCfg(out buildableCfg));
		if(buildableCfg == null) return true;

		int[] pfSupported = new int[1];
		int[] pfReady = new int[1];
		// A failed query, or a check the configuration does not support, counts as out of date.
		if(ErrorHandler.Failed(buildableCfg.QueryStartUpToDateCheck(1, pfSupported, pfReady)))
			return false;

		if(pfSupported[0] == 0) return false;

		if(ErrorHandler.Failed(buildableCfg.StartUpToDateCheck(null, 1)))
			return false;

		return true;
	}

	private class ErrorHandler {
		public static bool Failed(int hr) { return (hr<0); }
		public static bool Succeeded(int hr) { return (hr >= 0); }
		/// <summary>
		/// An HRESULT is a failure when it is negative; only failures are thrown, and values such
		/// as 0 or 1 are returned unchanged.
		/// </summary>
		public static int ThrowOnFailure(int hr) {
			if (Failed(hr))
				Marshal.ThrowExceptionForHR(hr);
			return hr;
		}
	}
}
}
