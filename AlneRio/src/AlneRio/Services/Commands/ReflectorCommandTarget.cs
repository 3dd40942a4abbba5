/*
 * Starts the reflector service with assemblies, and where possible a member reference (cref),
 * taken from the IDE's active window. Exec checks the active window's object kind and tries, in
 * order: selected references in Solution Explorer, rows of the Modules window, test targets in a
 * document, and the debugger's current stack frame. A window that matches no branch, or whose
 * branch finds nothing, ends in a plain Start with no assemblies. The stack-frame branch is the
 * exception and only traces its failure. Available reports whether an application is configured in
 * the options.
 */
using System;
using System.IO;
using System.Windows.Forms;
using System.Collections;
using System.ComponentModel;
using System.Diagnostics;

using EnvDTE;
using VSLangProj;

using TortaTec.ManagedAddIns;
using AlneRio.Services.Reflector;

namespace AlneRio.Services.Commands
{
    public class ReflectorCommandTarget : Component, IDTCommandTarget, IDynamicCommand
    {
        /// <summary>
        /// Window ObjectKind strings compared with the active window's ObjectKind by exact string
        /// equality, so case and brace format must match. Both document kinds are accepted by the
        /// document branch.
        /// </summary>
        public class ObjectKinds
        {
            public const string SolutionExplorer = Constants.vsWindowKindSolutionExplorer;
            public const string Modules = "{37ABA9BE-445A-11D3-9949-00C04F68FD0A}";
            public const string Document = "{8E7B96A8-E33D-11D0-A6D5-00C04FB67F6A}";
            public const string CallStack = "{0504FF91-9D61-11D0-A794-00A0C9110051}";
            public const string Disassembly = "{CF577B8C-4134-11D2-83E5-00C04F9902C1}";
            public const string Output = Constants.vsWindowKindOutput;

            public const string Document_2010 = "{3FEB14CF-2D26-4904-B898-17D463356A34}";
        }

        public class Utilities
        {
            /// <summary>
            /// Warnings go to the output pane named by paneName, with a summary on the status bar.
            /// </summary>
            public static IWarningStatusListener CreateWarningStatusListener(DTE dte, string paneName)
            {
                return new WarningStatusListener(dte, paneName);
            }
        }

        private DTE dte;
        private ReflectorService reflectorService;

        /// <summary>
        /// DTE and the reflector service are fetched once the component is sited, and Exec uses
        /// them from these fields.
        /// </summary>
        public override ISite Site 
        {
            get { return base.Site; }
            set 
            {
                base.Site = value;

                if (value != null)
                {
                    this.dte = (DTE)GetService(typeof(DTE));
                    this.reflectorService = (ReflectorService)GetService(typeof(ReflectorService));
                }
            }
        }

        public void Exec(string CmdName, EnvDTE.vsCommandExecOption ExecuteOption, ref object VariantIn, ref object VariantOut, ref bool handled) 
        {
            handled = true;

            Window window = dte.ActiveWindow;
            vsWindowType windowType = window.Type;
            Trace.WriteLine("windowType: " + windowType);
            string objectKind = window.ObjectKind;
            Trace.WriteLine("objectKind: " + objectKind);

            IWarningStatusListener warningStatusListener = 
                Utilities.CreateWarningStatusListener(dte, "Reflector");

            // A Solution Explorer selection with no references falls through to the document
            // branch, which also accepts this window kind.
            if (objectKind == ObjectKinds.SolutionExplorer)
            {
                UIHierarchy hierarchy = (UIHierarchy)window.Object;
                string[] references = findReferences(hierarchy);
                if (references != null && references.Length > 0)
                {
                    reflectorService.Start(warningStatusListener, references);
                    return;
                }
            }

            if (objectKind == ObjectKinds.Modules)
            {
                // Gets paths by copying the Modules window's selection through the clipboard.
                string[] assemblyFiles = findModules(dte);
                if (assemblyFiles != null && assemblyFiles.Length > 0)
                {
                    reflectorService.Start(warningStatusListener, assemblyFiles);
                    return;
                }
            }

            if (objectKind == ObjectKinds.Document || objectKind == ObjectKinds.Document_2010 || objectKind == ObjectKinds.SolutionExplorer) // some Solution Explorer items are shown as documents and some are not
            {
                // Asks the test target service for targets that belong to this window type.
                TestTargetService testTargetService = (TestTargetService)GetService(typeof(TestTargetService));
                TestTarget[] testTargets = testTargetService.FindTestTargets(windowType);
                if (testTargets != null && testTargets.Length > 0)
                {
                    ArrayList assemblyFiles = new ArrayList();
                    string cref = null;
                    // Every target with an assembly path contributes it, but only the cref of the
                    // last such target is kept. If no target has a path, an empty array and a null
                    // cref are passed.
                    foreach (TestTarget testTarget in testTargets) 
                    {
                        string assemblyFile = testTarget.GetAssemblyPath();
                        if (assemblyFile != null)
                        {
                            assemblyFiles.Add(assemblyFile);
                            cref = testTarget.Cref;
                        }
                    }
                    string[] assemblyFilesArray = (string[])assemblyFiles.ToArray(typeof(string));
                    reflectorService.Start(warningStatusListener, assemblyFilesArray, cref);
                    // Returns even when no assembly path was found, because the target list was
                    // non-empty.
                    return;
                }
            }

            // Windows that passed through the branches above reach here as well, but only call
            // stack and disassembly windows enter.
            if (objectKind == ObjectKinds.CallStack || objectKind == ObjectKinds.Disassembly)
            {
                if (objectKind == ObjectKinds.CallStack)
                {
                    // Force the selection of the expression in the 'Disassembly' view
                    Command showCodeBytesCommand = dte.Commands.Item("{C9DD4A59-47FB-11D2-83E7-00C04F9902C1}", 32769);
                    object customIn = null;
                    object customOut = null;
                    // The command is raised only when the IDE reports it as available; otherwise
                    // the current stack frame is read as it is.
                    if (showCodeBytesCommand.IsAvailable)
                    {
                        dte.Commands.Raise(showCodeBytesCommand.Guid, showCodeBytesCommand.ID, ref customIn, ref customOut);
                    }
                }

                // If the current frame cannot be turned into an assembly file and cref, nothing is
                // started and only a trace line is written.
                EnvDTE.StackFrame stackFrame = dte.Debugger.CurrentStackFrame;

                string assemblyFile, cref;
                if (StackFrameUtils.GetAssemblyFileAndCref(stackFrame, out assemblyFile, out cref))
                {
                    Trace.WriteLine(assemblyFile, "AssemblyFile");
                    Trace.WriteLine(cref, "Cref");
                    reflectorService.Start(warningStatusListener, assemblyFile, cref);
                }
                else
                {
                    // Probably an assembly without debugging symbols
                    Trace.WriteLine("Couldn't get assembly file and cref from stack frame");
                }
            }
            else 
            {
                // Starts the service with no assembly for any other window, and for branches above
                // that found nothing.
                reflectorService.Start(warningStatusListener);
            }
        }

        public void QueryStatus(string CmdName, EnvDTE.vsCommandStatusTextWanted NeededText, ref EnvDTE.vsCommandStatus StatusOption, ref object CommandText) 
        {
            StatusOption = vsCommandStatus.vsCommandStatusSupported | vsCommandStatus.vsCommandStatusEnabled;
        }

        /// <summary>
        /// Collects the file path of every selected reference and skips folders, files and other
        /// items. Returns null rather than an empty array when none qualify, so Exec can fall
        /// through.
        /// </summary>
        private static string[] findReferences(UIHierarchy hierarchy)
        {
            ArrayList paths = new ArrayList();
            object[] selectedItems = (object[])hierarchy.SelectedItems;
            foreach (UIHierarchyItem selectedItem in selectedItems)
            {
                VSLangProj.Reference reference = findReference(selectedItem);
                if (reference == null) 
                {
                    // User selected something that isn't a reference, rather a folder,
                    // a project file, a source file etc. We don't handle that.
                    continue;
                }
                string path = reference.Path;
                paths.Add(path);
            }

            if (paths.Count == 0) return null;
            return (string[])paths.ToArray(typeof(string));
        }

        /// <summary>
        /// An item may wrap a ProjectItem whose Object is the reference, or expose the reference
        /// directly. Both forms are unwrapped before the cast, and anything else gives null.
        /// </summary>
        private static VSLangProj.Reference findReference(UIHierarchyItem item)
        {
            object value = item.Object;
            ProjectItem projectItem = value as ProjectItem;
            if (projectItem != null) 
            {  
                value = projectItem.Object;
            }
            return value as VSLangProj.Reference;
        }

        /// <summary>
        /// Copies the Modules window's selected rows with Edit.Copy, which replaces the clipboard's
        /// contents. The third tab-separated column of each line is taken as the module path.
        /// Returns null when the clipboard holds no text.
        /// </summary>
        private static string[] findModules(DTE dte)
        {
            ArrayList modules = new ArrayList();
            dte.ExecuteCommand("Edit.Copy", "");
            IDataObject data = System.Windows.Forms.Clipboard.GetDataObject();
            string text = (string)data.GetData(typeof(string));
            if (text == null) return null;
            StringReader reader = new StringReader(text);
            while (true)
            {
                string line = reader.ReadLine();
                if (line == null) 
                {
                    break;
                }       
                string[] parts = line.Split('\t'); 
                string relPath = parts[2];
                modules.Add(relPath);
            }
            return (string[])modules.ToArray(typeof(string));
        }

        /// <summary>
        /// Re-evaluated on each read: true only when the options name an application.
        /// </summary>
        public bool Available
        {
            get
            {
                string reflectorApplication = ReflectorService.Utilities.FindOptionsReflectorApplication();
                if (reflectorApplication == null) return false;
                return true;
            }
        }

    }
}
