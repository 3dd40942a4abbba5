/*
 * Builds one add-in command in the EnvDTE automation model from a configuration entry. The
 * command's full name is the add-in ProgID plus the entry name. An existing command is reused as
 * is; otherwise the command is created and its bindings are set. The constructor then creates the
 * target that handles the command and, unless isDevenv is set, hooks the command's BeforeExecute
 * event.
 */
using System;
using System.Configuration;
using System.Diagnostics;
using EnvDTE;

namespace TortaTec.ManagedAddIns.Services {
	public partial class CommandsService {
		private partial class CommandComponent {
			public CommandComponent(DTE dte, AddIn addIn, bool isDevenv, BindingsStore bindingsStore, CommandsSection.Command commandSection) {
				_dte = dte;
				_addIn = addIn;
				_isDevenv = isDevenv;
				_fullName = addIn.ProgID + "." + commandSection.name;
				_iconName = commandSection.icon;

				try {
					_command = dte.Commands.Item(_fullName, -1);
				} catch (ArgumentException) {
					object[] contextGuids = new object[] {};
					int status = (int) vsCommandStatus.vsCommandStatusSupported;
					if (!commandSection.disabled) status |= (int) vsCommandStatus.vsCommandStatusEnabled;
					_command = dte.Commands.AddNamedCommand(
						addIn,
						commandSection.name,
						commandSection.buttonText,
						commandSection.tooltip,
						true,
						commandSection.msoIcon,
						ref contextGuids,
						status);
					// Saved bindings are restored first, so they win, because applyBinding leaves
					// a command alone if it already has any binding.
					bindingsStore.RestoreBindings(_command);
					if (commandSection.binding != null) applyBinding(_command, commandSection.binding);
				}

				_commandTarget = createCommandTarget(commandSection);

				if (!isDevenv) {
					_events = dte.Events.get_CommandEvents(_command.Guid, _command.ID);
					_events.BeforeExecute += new _dispCommandEvents_BeforeExecuteEventHandler(beforeExecute);
				}
			}

			private static void applyBinding(Command command, string binding) {
				try {
					object[] bindings = command.Bindings as object[];
					if (bindings != null && bindings.Length > 0) return;
					command.Bindings = new object[] {binding};
				} catch (Exception e) {
					Trace.WriteLine(e);
				}
			}

			/// <summary>
			/// The target is resolved in this order: a handler type, built through
			/// IConfigurationSectionHandler from the entry's XML when it implements that interface,
			/// then a target type, then the entry itself. An unresolvable type name throws.
			/// </summary>
			private static IDTCommandTarget createCommandTarget(CommandsSection.Command commandSection) {
				if (commandSection.handler != null) {
					Type type = Type.GetType(commandSection.handler, true);
					object handler = Activator.CreateInstance(type);
					if (handler is IConfigurationSectionHandler) {
						handler = ((IConfigurationSectionHandler) handler).Create(null, null, toXmlNode(commandSection));
					}
					IDTCommandTarget target = handler as IDTCommandTarget;
					if (target == null) throw new ApplicationException("Handler '" + commandSection.handler + "' of command '" + commandSection.name + "' is not a command target");
					return target;
				}
				if (commandSection.target != null) {
					IDTCommandTarget target = Activator.CreateInstance(Type.GetType(commandSection.target, true)) as IDTCommandTarget;
					if (target == null) throw new ApplicationException("Target '" + commandSection.target + "' of command '" + commandSection.name + "' is not a command target");
					return target;
				}
				return new SectionCommandTarget(commandSection);
			}
		}
	}
}
