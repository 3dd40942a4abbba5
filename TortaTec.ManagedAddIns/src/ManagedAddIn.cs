/*
 * Hosts a Visual Studio add-in: the IDE calls the explicit IDTExtensibility2 and IDTCommandTarget
 * methods, and each one forwards its arguments unchanged to a matching public event. On connection
 * it first runs Configure, which reads the services section from the assembly's .config file. It
 * then registers itself, the DTE and the AddIn object in the shared ServiceConfiguration, and only
 * after that resolves the configured services, so services resolved then can look those objects
 * up. The DTE and AddIn are also stored as AppDomain data, and disconnection disposes the services
 * unless the AppDomain data "SuppressDisconnection" is set.
 */
using System;
using System.Reflection;
using System.Windows.Forms;
using System.Diagnostics;
using Microsoft.Office.Core;
using Extensibility;
using TortaTec.ManagedAddIns.Services;
using TortaTec.ManagedAddIns.CommandBars;
using EnvDTE;
using System.Xml;

namespace TortaTec.ManagedAddIns
{
	/// <summary>
	/// Base class for managed add-ins, implements IDTExtensibility2 and IDTCommandTarget.
	/// </summary>
	public class ManagedAddIn : IDTExtensibility2, IDTCommandTarget, IServiceProvider 
	{
		private EnvDTE.AddIn _addIn = null;
		private EnvDTE.DTE _dte = null;
		private ServiceConfiguration _serviceConfiguration;
		private ext_ConnectMode _connectMode;
		/// <summary>
		/// Each thread has its own copy; Exec sets it to true on the calling thread and nothing
		/// here resets it, so IsCommandThread stays true on that thread afterwards.
		/// </summary>
		[ThreadStatic]
		private static bool _commandThread;

		/// <summary>
		/// The container exists from construction, so ServiceConfiguration and GetService never see
		/// a null field, although nothing is registered until OnConnection.
		/// </summary>
		public ManagedAddIn() {
			_serviceConfiguration = new ServiceConfiguration();
		}
		
		public ServiceConfiguration ServiceConfiguration
		{
			get { return _serviceConfiguration; }
		}

		#region IServiceProvider Members

		/// <summary>
		/// Lets this add-in act as a service provider by delegating every lookup to the configured
		/// container.
		/// </summary>
		public object GetService(Type serviceType)
		{
			return _serviceConfiguration.GetService(serviceType);
		}

		#endregion
		
		public EnvDTE.AddIn AddIn 
		{
			get { return _addIn; }
		}

		public EnvDTE.DTE DTE 
		{
			get { return _dte; }
		}
		
		public ext_ConnectMode ConnectMode
		{
			get { return _connectMode; }
		}
		
		#region IDTExtensibility2 Members
		
		/// <summary>
		/// The using block makes the timer report elapsed time even when a step throws; the casts
		/// throw InvalidCastException if the host passes other object types.
		/// </summary>
		void Extensibility.IDTExtensibility2.OnConnection(object Application, ext_ConnectMode ConnectMode, object AddInInst, ref System.Array custom)
		{
			using (new Timer(GetType().FullName + ".OnConnection")) {
				EnvDTE.DTE dte = (EnvDTE.DTE)Application;
				EnvDTE.AddIn addIn = (EnvDTE.AddIn)AddInInst;
			
				// Configure runs before the fields are assigned, so on first connection an
				// override of Configure or GetServicesConfig sees DTE and AddIn as null.
				Configure();
				_serviceConfiguration.AddService(typeof(ManagedAddIn), this);

				_dte = dte;
				AppDomain.CurrentDomain.SetData("DTE", _dte);
				_serviceConfiguration.AddService(typeof(EnvDTE.DTE), _dte);

				_addIn = addIn;
				AppDomain.CurrentDomain.SetData("AddIn", _addIn);
				_serviceConfiguration.AddService(typeof(EnvDTE.AddIn), _addIn);

				_connectMode = ConnectMode;
				// Resolution must follow the three AddService calls so that services resolved here
				// can obtain this add-in, the DTE and the AddIn.
				_serviceConfiguration.ResolveServices();

				// Subscribers are notified last, after all services are resolved.
				if (Connection != null)
					Connection(Application, ConnectMode, AddInInst, ref custom);
			}
		}
		
		public delegate void ConnectionEventHandler(object Application, ext_ConnectMode ConnectMode, object AddInInst, ref System.Array custom);
		
		public event ConnectionEventHandler Connection;

		/// <summary>
		/// Measures wall-clock time with DateTime.Now; Dispose writes, for example,
		/// "MyAddIn.Connect.OnConnection: 0.25" to debug output.
		/// </summary>
		private class Timer : IDisposable {
			private string name;
			private DateTime startTime;
			public Timer(string name) {
				this.name = name;
				startTime = DateTime.Now;
			}
			public void Dispose() {
				TimeSpan elapsed = DateTime.Now - startTime;
				Debug.WriteLine(name + ": " + elapsed.TotalSeconds);
			}
		}

		protected virtual void Configure() {
			XmlElement servicesConfig = GetServicesConfig();
			ServiceConfiguration.Configure(servicesConfig);
		}

		protected virtual XmlElement GetServicesConfig() {
			// Uses the assembly of the runtime type, so a subclass in another assembly reads its
			// own file, e.g. C:\AddIns\Foo.dll becomes C:\AddIns\Foo.dll.config.
			string fileName = new Uri(GetType().Assembly.CodeBase).LocalPath + ".config";
			if (!System.IO.File.Exists(fileName))
				throw new ApplicationException("Couldn't find config file at '" + fileName + "'");

			XmlDocument doc = new XmlDocument();
			// With no resolver, loading does not fetch external resources such as DTDs referenced
			// by the file.
			doc.XmlResolver = null;
			doc.Load(fileName);

			// The path is relative to the root element, so a layout like
			// configuration/managedAddIn/services matches; anything else throws below.
			XmlElement servicesConfig = (XmlElement)doc.DocumentElement.SelectSingleNode("managedAddIn/services");
			if (servicesConfig == null)
				throw new ApplicationException("Couldn't find element at 'managedAddIn/services' in '" + fileName + "'");
			
			return servicesConfig;
		}

		void Extensibility.IDTExtensibility2.OnDisconnection(Extensibility.ext_DisconnectMode RemoveMode, ref System.Array custom)
		{
			// Any non-null value for this key skips both the Disconnection event and disposal of
			// the services.
			if (AppDomain.CurrentDomain.GetData("SuppressDisconnection") == null) {
				if (Disconnection != null)
					Disconnection(RemoveMode, ref custom);
				_serviceConfiguration.Dispose();
			}
		}
		
		public delegate void DisconnectionEventHandler(ext_DisconnectMode RemoveMode, ref Array custom);
		
		public event DisconnectionEventHandler Disconnection;

		void Extensibility.IDTExtensibility2.OnAddInsUpdate(ref System.Array custom)
		{
			if (AddInsUpdate != null)
				AddInsUpdate(ref custom);
		}
		
		public delegate void AddInsUpdateEventHandler(ref Array custom);
		
		public event AddInsUpdateEventHandler AddInsUpdate;

		void Extensibility.IDTExtensibility2.OnBeginShutdown(ref System.Array custom)
		{
			if (BeginShutdown != null)
				BeginShutdown(ref custom);
		}

		public delegate void BeginShutdownEventHandler(ref Array custom);
		public event BeginShutdownEventHandler BeginShutdown;

		void Extensibility.IDTExtensibility2.OnStartupComplete(ref System.Array custom)
		{
			if (StartupComplete != null)
				StartupComplete(ref custom);
		}
		
		public delegate void StartupCompleteEventHandler(ref Array custom);
		
		public event StartupCompleteEventHandler StartupComplete;
		
		#endregion
		
		#region IDTCommandTarget Members
		
		void EnvDTE.IDTCommandTarget.Exec(string CmdName, vsCommandExecOption ExecuteOption, ref object VariantIn, ref object VariantOut, ref bool handled)
		{
			// Set before subscribers run, so handlers and anything they call can already see
			// IsCommandThread as true.
			_commandThread = true;
			if (Exec != null)
				Exec(CmdName, ExecuteOption, ref VariantIn, ref VariantOut, ref handled);
		}
		
		public delegate void ExecEventHandler(string CmdName, vsCommandExecOption ExecuteOption, ref object VariantIn, ref object VariantOut, ref bool handled);
		
		public event ExecEventHandler Exec;

		void EnvDTE.IDTCommandTarget.QueryStatus(string CmdName, vsCommandStatusTextWanted NeededText, ref vsCommandStatus StatusOption, ref object CommandText)
		{
			if (QueryStatus != null)
				QueryStatus(CmdName, NeededText, ref StatusOption, ref CommandText);
		}
		
		public delegate void QueryStatusEventHandler(string CmdName, vsCommandStatusTextWanted NeededText, ref vsCommandStatus StatusOption, ref object CommandText);
		
		public event QueryStatusEventHandler QueryStatus;
		
		#endregion
		
		public static bool IsCommandThread
		{
			get { return _commandThread; }
		}
	}
}
