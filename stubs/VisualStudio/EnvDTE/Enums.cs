// Stand-in for Visual Studio's automation API (EnvDTE): only the enum members AlneRio's files use.
using System;

namespace EnvDTE
{
	public enum vsCommandExecOption
	{
		vsCommandExecOptionDoDefault,
	}

	[Flags]
	public enum vsCommandStatus
	{
		vsCommandStatusSupported = 1,
		vsCommandStatusEnabled = 2,
		vsCommandStatusLatched = 4,
		vsCommandStatusNinched = 8,
		vsCommandStatusInvisible = 16,
	}

	public enum vsCommandStatusTextWanted
	{
	}

	public enum vsCommandBarType
	{
		vsCommandBarTypeMenu,
	}

	public enum vsTaskPriority
	{
		vsTaskPriorityLow,
		vsTaskPriorityMedium,
		vsTaskPriorityHigh,
	}

	public enum vsTaskIcon
	{
		vsTaskIconNone,
		vsTaskIconCompile,
		vsTaskIconUser,
	}

	public enum vsBuildState
	{
		vsBuildStateNotStarted,
		vsBuildStateInProgress,
		vsBuildStateDone,
	}

	public enum vsBuildScope
	{
		vsBuildScopeSolution,
	}

	public enum vsBuildAction
	{
		vsBuildActionBuild,
	}

	/// <summary>
	/// Values start at vsCMElementClass = 0, unlike EnvDTE, where vsCMElementOther is 0 and
	/// vsCMElementClass 1.
	/// </summary>
	public enum vsCMElement
	{
		vsCMElementClass,
		vsCMElementFunction,
		vsCMElementVariable,
		vsCMElementProperty,
		vsCMElementNamespace,
		vsCMElementInterface,
		vsCMElementDelegate,
		vsCMElementEnum,
		vsCMElementStruct,
		vsCMElementEvent,
		vsCMElementEventsDeclaration,
		vsCMElementIncludeStmt,
		vsCMElementUsingStmt,
	}

	public enum vsCMFunction
	{
		vsCMFunctionOther,
		vsCMFunctionConstructor,
		vsCMFunctionDestructor,
		vsCMFunctionOperator,
	}

	public enum vsCMInfoLocation
	{
		vsCMInfoLocationProject,
		vsCMInfoLocationExternal,
	}

	public enum vsCMPart
	{
		vsCMPartNavigate,
	}

	public enum vsCMTypeRef
	{
		vsCMTypeRefOther,
		vsCMTypeRefArray,
		vsCMTypeRefPointer,
	}

	/// <summary>
	/// Here RegularExpression is 1 and Backwards 2; in EnvDTE they are 8 and 128.
	/// </summary>
	[Flags]
	public enum vsFindOptions
	{
		vsFindOptionsNone = 0,
		vsFindOptionsRegularExpression = 1,
		vsFindOptionsBackwards = 2,
	}

	public enum vsIDEMode
	{
		vsIDEModeDesign,
		vsIDEModeDebug,
	}

	public enum vsNavigateOptions
	{
		vsNavigateOptionsDefault,
		vsNavigateOptionsNewWindow,
	}

	public enum vsPaneShowHow
	{
		vsPaneShowCentered,
	}

	public enum vsStatusAnimation
	{
		vsStatusAnimationGeneral,
	}

	public enum vsUISelectionType
	{
		vsUISelectionTypeSelect,
		vsUISelectionTypeToggle,
	}

	public enum vsWindowType
	{
		vsWindowTypeDocument,
		vsWindowTypeSolutionExplorer,
		vsWindowTypeOutput,
		vsWindowTypeTaskList,
		vsWindowTypeToolWindow,
		vsWindowTypeMainWindow,
	}

	public enum dbgEventReason
	{
		dbgEventReasonNone,
	}
}
