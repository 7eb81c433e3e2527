/*
 * Adds a context-menu command that attaches a C# file under a .dtovx item in Solution Explorer.
 * The command is shown only when the first selected item is a physical file with that extension.
 * Execute finds the file's path and opens a small WPF dialog. There the user either types a new
 * file name, or picks an existing file, which is moved under the selected item. For a new name, a
 * stub .cs file is written next to the .dtovx and added as a child item unless it is already
 * there. The dialog handlers pass their results back through the captured locals Ok and fileName.
 */
namespace TalnoRia
{
    using Microsoft.VisualStudio.Shell;
    using System;
    using System.ComponentModel.Design;
    using System.Linq;
    using System.Threading.Tasks;
    using Task = System.Threading.Tasks.Task;
    using System.Windows.Controls;
    using System.Windows;
    using System.IO;
    using Microsoft.Win32;

    internal sealed class TalnoRiaDesignerCommandAddCSharp
    {
        /// <summary>
        /// Other commands use the same ID; the different CommandSet guid keeps them apart.
        /// </summary>
        public const int CommandId = 0x0100;
        public static readonly Guid CommandSet = new Guid("37320445-7704-4393-871c-ab68285c7077");
        private readonly AsyncPackage package;

        private TalnoRiaDesignerCommandAddCSharp(AsyncPackage package, OleMenuCommandService commandService)
        {
            this.package = package ?? throw new ArgumentNullException(nameof(package));
            commandService = commandService ?? throw new ArgumentNullException(nameof(commandService));
            
            var menuCommandID = new CommandID(CommandSet, CommandId);
            OleMenuCommand menuItem = new OleMenuCommand(this.Execute, menuCommandID);
            // BeforeQueryStatus runs each time the menu is about to be shown, so visibility
            // follows the current selection.
            menuItem.BeforeQueryStatus += MenuItem_BeforeQueryStatus;
            commandService.AddCommand(menuItem);
        }

        /// <summary>
        /// Only the first selected item counts. The extension is trimmed and compared in lower
        /// case, so "Model.DTOVX" also shows the command. If no FullPath property is found, the
        /// command is hidden and Enabled is left unchanged.
        /// </summary>
        private void MenuItem_BeforeQueryStatus (object sender, EventArgs e)
        {
            if(!(sender is MenuCommand)) return;
            MenuCommand command = (MenuCommand)sender;
            EnvDTE80.DTE2 applicationObject = (EnvDTE80.DTE2)Package.GetGlobalService(typeof(EnvDTE.DTE));
            // SelectedItems returns an untyped COM collection; OfType filters and types its items.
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
        public static TalnoRiaDesignerCommandAddCSharp Instance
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
            Instance = new TalnoRiaDesignerCommandAddCSharp(package, commandService);
        }

        private void Execute(object sender, EventArgs e)
        {
            EnvDTE80.DTE2 applicationObject = (EnvDTE80.DTE2)Package.GetGlobalService(typeof(EnvDTE.DTE));
            System.Collections.Generic.IEnumerable<EnvDTE.UIHierarchyItem> selectedItems = ((System.Collections.IEnumerable)applicationObject.ToolWindows.SolutionExplorer.SelectedItems).OfType<EnvDTE.UIHierarchyItem>();

            // libfile stays empty unless the first selected item is a physical file with a
            // FullPath. item keeps that selection, which later becomes the parent of the new file.
            string libfile = "";
            EnvDTE.UIHierarchyItem item = null;

            if (selectedItems.Count() > 0)
            {
                item = selectedItems.First();
                EnvDTE.ProjectItem projectItem = item.Object as EnvDTE.ProjectItem;
                if (projectItem != null && projectItem.Kind == EnvDTE.Constants.vsProjectItemKindPhysicalFile)
                {
                    foreach (EnvDTE.Property prop in projectItem.Properties)
                    {
                        if (prop.Name == "FullPath")
                        {
                            libfile = prop.Value.ToString();
                            // Repeats the status check so Execute does nothing for other file
                            // types.
                            if (Path.GetExtension(libfile).Trim().ToLower() != ".dtovx") return;
                            break;
                        }
                    }
                }
            }

            // Also stops if the .dtovx file no longer exists on disk.
            if (string.IsNullOrEmpty(libfile) || !File.Exists(libfile)) return;
            
            
            // The default name is the file name up to its first dot: for "Orders.Model.dtovx",
            // GetFileNameWithoutExtension gives "Orders.Model", and Split gives "Orders".
            string fileName = Path.GetFileNameWithoutExtension(libfile).Split('.')[0];
                        
            Window dlg1 = new Window()
            {
                WindowStartupLocation = WindowStartupLocation.CenterScreen,
                Width = 500,
                Height = 150,
                Title = "Enter c# File Name without extension"
            };
            // Two rows by three columns: the label and the text box on top, with the text box
            // spanning columns 1 and 2, and the Ok, Cancel and Existing buttons across the bottom
            // row.
            Grid g = new Grid()
            {
                HorizontalAlignment = HorizontalAlignment.Stretch,
                VerticalAlignment = VerticalAlignment.Stretch
            };
            g.RowDefinitions.Add(new RowDefinition());
            g.RowDefinitions.Add(new RowDefinition());
            g.ColumnDefinitions.Add(new ColumnDefinition());
            g.ColumnDefinitions.Add(new ColumnDefinition());
            g.ColumnDefinitions.Add(new ColumnDefinition());

            dlg1.Content = g;
            g.Children.Add(new Label() { HorizontalAlignment = HorizontalAlignment.Right, Content = "File Name", VerticalAlignment = VerticalAlignment.Center });
            RalraDor.dtovTextBox edns = new RalraDor.dtovTextBox() { Width = 200, Text = fileName };
            g.Children.Add(edns);
            Grid.SetColumn(edns, 1);
            Grid.SetColumnSpan(edns, 2);

            // IsDefault makes Enter trigger Ok, and IsCancel on the Cancel button makes Escape
            // trigger Cancel.
            RalraDor.dtovButton btOk = new RalraDor.dtovButton() { Width = 70, Content = "Ok", HorizontalAlignment = System.Windows.HorizontalAlignment.Center, IsDefault = true };
            g.Children.Add(btOk);
            Grid.SetRow(btOk, 1);

            RalraDor.dtovButton btCancel = new RalraDor.dtovButton() { Width = 70, Content = "Cancel", HorizontalAlignment = System.Windows.HorizontalAlignment.Center, IsCancel = true };
            g.Children.Add(btCancel);
            Grid.SetRow(btCancel, 1);
            Grid.SetColumn(btCancel, 1);

            RalraDor.dtovButton btExisting = new RalraDor.dtovButton() { Width = 70, Content = "Existing ...", HorizontalAlignment = System.Windows.HorizontalAlignment.Center, ToolTip = "Add existing file" };
            g.Children.Add(btExisting);
            Grid.SetRow(btExisting, 1);
            Grid.SetColumn(btExisting, 2);

            btCancel.Click += (s, a) =>
            {
                dlg1.Close();
            };

            // Only a valid Ok click sets this to true. Existing resets it, so when the dialog
            // closes after adding an existing file, no new file is created.
            bool Ok = false;
            btOk.Click += (s, a) =>
            {
                if(string.IsNullOrWhiteSpace(edns.Text))
                {
                    MessageBox.Show("Enter File Name !");
                    return ;
                }
                string s1 = edns.Text.Trim();
                // Allows only letters, digits, underscore and dot. For example, "My Model" is
                // rejected at the space and "Orders.Part2" is accepted. char.IsLetter also accepts
                // letters outside the Latin alphabet.
                for(int i = 0;i < s1.Length;i ++)
                {
                    char ch = s1[i];
                    if(!char.IsLetter(ch) && !char.IsDigit(ch) && ch != '_' && ch!='.')
                    {
                        MessageBox.Show("Illegal symbol '"+ch+"'");
                        return;
                    }
                }
                fileName = edns.Text.Trim();
                Ok = true;
                dlg1.Close();
            };

            // The picked file is looked up among the project's top-level items only, comparing
            // trimmed lower-case paths. If the file is found and the user confirms, it is removed
            // from the project. The file is then added under the selected .dtovx item. Answering
            // No returns and leaves the dialog open.
            btExisting.Click += (s, a) => {
                Ok = false;
                OpenFileDialog fd = new OpenFileDialog();
                fd.Filter = "C-Sharp Files (.cs)|*.cs|All Files (*.*)|*.*";
                fd.Title = "Select c# or other type file";
                fd.FilterIndex = 1;
                fd.Multiselect = false;
                if (!fd.ShowDialog().GetValueOrDefault()) return;
                string filePath = fd.FileName;
                // item is non-null here, because libfile could only be filled from a selected
                // item.
                EnvDTE.ProjectItem projectItem = (EnvDTE.ProjectItem)item.Object;
                if(projectItem != null)
                {
                    bool removed = false;
                    EnvDTE.Project project = ((EnvDTE.ProjectItem)item.Object).ContainingProject;
                    if(project != null)
                    {
                        foreach (EnvDTE.ProjectItem pi in project.ProjectItems)
                        {
                            foreach (EnvDTE.Property prop in pi.Properties)
                            {
                                if (prop.Name == "FullPath" && prop.Name == "FullPath" && prop.Value.ToString().Trim().ToLower() == filePath.Trim().ToLower())
                                {
                                    if(MessageBox.Show("File " + filePath + " is already in project. Do move it?", "Confirm", MessageBoxButton.YesNo) != MessageBoxResult.Yes) return;
                                    // EnvDTE's ProjectItem.Remove takes the item out of the
                                    // project without deleting the file from disk.
                                    pi.Remove();
                                    removed = true;
                                    break;
                                }
                            }
                            if (removed) break;
                        }
                        // Adds the file as a child of the .dtovx item, at its current path.
                        projectItem.ProjectItems.AddFromFile(filePath);
                        dlg1.Close();
                    }
                }
            };
            // Owning the dialog by the active window keeps it above that window while it is modal.
            dlg1.Owner = RalraDor.RalraDor.GetActiveWindow();
            dlg1.ShowDialog();

            if (!Ok) return;
            // For example, "Orders" becomes "Orders.cs", placed in the same folder as the .dtovx
            // file.
            fileName += ".cs";
            string fullFileName = Path.Combine(Path.GetDirectoryName(libfile), fileName);

            // An existing file is never overwritten; the command ends with a message.
            if (File.Exists(fullFileName))
            {
                MessageBox.Show("File " + fullFileName + " already exists");
                return;
            }
            // The stub holds a single using directive.
            File.WriteAllText(fullFileName, "using System;");

            EnvDTE.ProjectItem parentItem = (EnvDTE.ProjectItem)item.Object;
            if (parentItem != null && parentItem.ProjectItems != null)
            {
                bool added = false;
                // Checks whether a child with the same path is already listed. Once any match is
                // found, added stays true and AddFromFile is skipped.
                foreach (EnvDTE.ProjectItem pi in parentItem.ProjectItems)
                {
                    foreach (EnvDTE.Property prop in pi.Properties)
                    {
                        if (prop.Name == "FullPath" && prop.Name == "FullPath" && prop.Value.ToString().Trim().ToLower() == fullFileName.Trim().ToLower())
                        {
                            added = true;
                            break;
                        }
                    }
                }
                if (!added) parentItem.ProjectItems.AddFromFile(fullFileName);
            }
        }
    }
}
