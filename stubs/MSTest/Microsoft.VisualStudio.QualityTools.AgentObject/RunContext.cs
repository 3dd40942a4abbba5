// Stand-in for MSTest's agent object model (Microsoft.VisualStudio.QualityTools.AgentObject): only the members AlneRio.MSTestRunner calls.
using System;
using Microsoft.VisualStudio.TestTools.Execution;

namespace Microsoft.VisualStudio.TestTools.Agent
{
	/// <summary>
	/// What an adapter is given for a whole run. AlneRio.MSTestRunner builds a remoting proxy over this type,
	/// so it is a MarshalByRefObject and implements IRunContext's members by their own names.
	/// </summary>
	public class RunContext : MarshalByRefObject, IRunContext
	{
		private readonly IExecutionRunConfiguration runConfig;
		private readonly IResultSink resultSink;
		private readonly IContextAccessor runContextVariables;

		public RunContext(IExecutionRunConfiguration runConfig, IResultSink resultSink, IContextAccessor runContextVariables)
		{
			this.runConfig = runConfig;
			this.resultSink = resultSink;
			this.runContextVariables = runContextVariables;
		}

		public IExecutionRunConfiguration RunConfig
		{
			get { return runConfig; }
		}

		public IResultSink ResultSink
		{
			get { return resultSink; }
		}

		public IContextAccessor RunContextVariables
		{
			get { return runContextVariables; }
		}
	}
}
