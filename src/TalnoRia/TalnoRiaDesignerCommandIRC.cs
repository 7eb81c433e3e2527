/*
 * Registers a context-menu command that opens a new designer for a .dtovx file. The command is
 * visible and enabled only when the first selected Solution Explorer item is a physical file with
 * that extension. Execute finds the file's path and checks that it exists. It then asks the
 * package for a new pane and sets that pane's libfile before showing it. Because DoOpen stays
 * false, the pane's Loaded handler passes that path to Create.
 */
using System;
using System.ComponentModel.Design;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using System.IO;
using System.Linq;
using Task = System.Threading.Tasks.Task;

namespace TalnoRia
{
    internal sealed class TalnoRiaDesignerCommandIRC
    {
        public const int CommandId = 0x0100;
        public static readonly Guid CommandSet = new Guid("94c3a21e-ed69-4b11-9925-783d28853010");
        private readonly AsyncPackage package;

        private TalnoRiaDesignerCommandIRC(AsyncPackage package, OleMenuCommandService commandService)
        {
            this.package = package ?? throw new ArgumentNullException(nameof(package));
            commandService = commandService ?? throw new ArgumentNullException(nameof(commandService));
            var menuCommandID = new CommandID(CommandSet, CommandId);
            OleMenuCommand menuItem = new OleMenuCommand(this.Execute, menuCommandID);
            // The handler runs before the menu is shown, so the command appears only for .dtovx
            // files.
            menuItem.BeforeQueryStatus += TalnoRiaDesignerCommandIRC_BeforeQueryStatus;
            commandService.AddCommand(menuItem);
        }

        /// <summary>
        /// Same test as in Execute: the first selected physical file, with its extension trimmed
        /// and compared in lower case. Without a FullPath property, the command is hidden and
        /// Enabled is left unchanged.
        /// </summary>
        private void TalnoRiaDesignerCommandIRC_BeforeQueryStatus(object sender, EventArgs e)
        {
            if (!(sender is System.ComponentModel.Design.MenuCommand)) return;
            System.ComponentModel.Design.MenuCommand command = (System.ComponentModel.Design.MenuCommand)sender;
            EnvDTE80.DTE2 applicationObject = (EnvDTE80.DTE2)Package.GetGlobalService(typeof(EnvDTE.DTE));
            System.Collections.Generic.IEnumerable<EnvDTE.UIHierarchyItem> selectedItems = ((System.Collections.IEnumerable)applicationObject.ToolWindows.SolutionExplorer.SelectedItems).OfType<EnvDTE.UIHierarchyItem>();
            if (selectedItems.Count() > 0)
            {
                EnvDTE.ProjectItem projectItem = selectedItems.First().Object as EnvDTE.ProjectItem;
                if (projectItem != null && projectItem.Kind == EnvDTE.Constants.vsProjectItemKindPhysicalFile)
                {
                    foreach (EnvDTE.Property prop in projectItem.Properties)
                    {
                        if (prop.Name == "FullPath")
                        {
                            string name = prop.Value.ToString();
                            command.Visible = Path.GetExtension(name).Trim().ToLower() == ".dtovx";
                            command.Enabled = command.Visible;
                            return;
                        }
                    }
                }
            }
            command.Visible = false;
        }
        public static TalnoRiaDesignerCommandIRC Instance
        {
            get;
            private set;
        }

        private Microsoft.VisualStudio.Shell.IAsyncServiceProvider ServiceProvider
        {
            get
            {
                return this.package;
            }
        }

        public static async Task InitializeAsync(AsyncPackage package)
        {
            await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync(package.DisposalToken);

            OleMenuCommandService commandService = await package.GetServiceAsync((typeof(System.ComponentModel.Design.IMenuCommandService))) as OleMenuCommandService;
            Instance = new TalnoRiaDesignerCommandIRC(package, commandService);
        }

        private void Execute(object sender, EventArgs e)
        {
            EnvDTE80.DTE2 applicationObject = (EnvDTE80.DTE2)Package.GetGlobalService(typeof(EnvDTE.DTE));
            System.Collections.Generic.IEnumerable<EnvDTE.UIHierarchyItem> selectedItems = ((System.Collections.IEnumerable)applicationObject.ToolWindows.SolutionExplorer.SelectedItems).OfType<EnvDTE.UIHierarchyItem>();

            // Stays empty unless the first selected item is a physical file with a FullPath
            // property.
            string libfile = "";
            if (selectedItems.Count() > 0)
            {
                EnvDTE.ProjectItem projectItem = selectedItems.First().Object as EnvDTE.ProjectItem;
                if (projectItem != null && projectItem.Kind == EnvDTE.Constants.vsProjectItemKindPhysicalFile)
                {
                    foreach (EnvDTE.Property prop in projectItem.Properties)
                    {
                        if (prop.Name == "FullPath")
                        {
                            libfile = prop.Value.ToString();
                            if (Path.GetExtension(libfile).Trim().ToLower() != ".dtovx") return;
                            break;
                        }
                    }
                }
            }

            // Also stops when the path points to a file that is no longer on disk.
            if (string.IsNullOrEmpty(libfile) || !File.Exists(libfile)) return;


            // Returns null once slots 0 through 333 are all taken, which leads to the exception
            // below.
            ToolWindowPane window = ((TalnoRiaPackage)package).CreateNewTalnoRiaDesigner();

            if ((window == null) || (window.Frame == null))
            {
                throw new NotSupportedException("Cannot create tool window");
            }
            ((TalnoRiaDesigner)window).libfile = libfile;
            IVsWindowFrame windowFrame = (IVsWindowFrame)window.Frame;

            try
            {

                // Showing the frame loads the control, and its Loaded handler reads the libfile
                // assigned above, so the assignment must come first.
                windowFrame.Show();

            }
            catch (Exception ex)
            {
                // A failure in Show is reported in a message box rather than thrown.
                System.Windows.MessageBox.Show(RalraDor.RalraDor.GetExceptionMessage(ex));
            }
        }
    }
}
