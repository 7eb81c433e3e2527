/*
 * Registers a menu command that opens a new, empty designer window. InitializeAsync switches to
 * the main thread, gets the menu command service and stores the single Instance. Execute asks the
 * package for the next free designer pane and shows it.
 */
using System;
using System.ComponentModel.Design;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Task = System.Threading.Tasks.Task;

namespace TalnoRia
{
    internal sealed class TalnoRiaDesignerCommand
    {
        /// <summary>
        /// Together with CommandSet, this ID identifies the command to the menu service.
        /// </summary>
        public const int CommandId = 0x0100;
        public static readonly Guid CommandSet = new Guid("18d2c352-1b6e-491d-9a53-c5a4992653a5");
        private readonly AsyncPackage package;

        private TalnoRiaDesignerCommand(AsyncPackage package, OleMenuCommandService commandService)
        {
            this.package = package ?? throw new ArgumentNullException(nameof(package));
            commandService = commandService ?? throw new ArgumentNullException(nameof(commandService));
            var menuCommandID = new CommandID(CommandSet, CommandId);
            var menuItem = new System.ComponentModel.Design.MenuCommand(this.Execute, menuCommandID);
            commandService.AddCommand(menuItem);
        }

        public static TalnoRiaDesignerCommand Instance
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

            // The "as" cast gives null if the service is not an OleMenuCommandService, and the
            // constructor then throws ArgumentNullException.
            OleMenuCommandService commandService = await package.GetServiceAsync((typeof(System.ComponentModel.Design.IMenuCommandService))) as OleMenuCommandService;
            Instance = new TalnoRiaDesignerCommand(package, commandService);
        }

        private void Execute(object sender, EventArgs e)
        {
            // No libfile is set and DoOpen stays false, so the pane's Loaded handler calls Create
            // with an empty path.
            ToolWindowPane window = ((TalnoRiaPackage)package).CreateNewTalnoRiaDesigner();
            
            if ((window == null) || (window.Frame == null))
            {
                // This exception leaves the handler, unlike a failure in Show, which is only shown
                // in a message box.
                throw new NotSupportedException("Cannot create tool window");
            }
            IVsWindowFrame windowFrame = (IVsWindowFrame)window.Frame;
            
            try
            {
                
                windowFrame.Show();
                
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show(RalraDor.RalraDor.GetExceptionMessage(ex));
            }

        }

        

    }
}
