/*
 * The async package loads in the background when no solution is open. It registers the three
 * commands and subscribes to running document table events. When a .dtovx document is about to be
 * shown, it redirects the document into a designer tool window. Designer panes use instance IDs 0
 * through 333: CreateNewTalnoRiaDesigner takes the lowest free ID, and QueryClose and
 * OnBeforeDocumentWindowShow scan the same range. The cookie returned by Advise is kept so that
 * Dispose can unsubscribe.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Task = System.Threading.Tasks.Task;
using System.Collections.Generic;
using System.Windows;
using System.IO;

namespace TalnoRia
{
    [PackageRegistration(UseManagedResourcesOnly = true, AllowsBackgroundLoading = true)]
    [Guid(TalnoRiaPackage.PackageGuidString)]
    [ProvideMenuResource("Menus.ctmenu", 1)]
    [ProvideToolWindow(typeof(TalnoRiaDesigner), MultiInstances = true, DocumentLikeTool=true, Transient=true)]
    [ProvideAutoLoad(UIContextGuids80.NoSolution, PackageAutoLoadFlags.BackgroundLoad)]
    public sealed class TalnoRiaPackage : AsyncPackage, IVsRunningDocTableEvents
    {
        public const string PackageGuidString = "8061764d-eb26-4b27-b45a-ac0cb16746f8";
        /// <summary>
        /// Static, so a repeated InitializeAsync call skips registering the commands and
        /// subscribing again.
        /// </summary>
        public static bool _initialized = false;

        public IVsRunningDocumentTable rdt { get; set; }
        /// <summary>
        /// The cookie from AdviseRunningDocTableEvents; UnadviseRunningDocTableEvents needs it.
        /// </summary>
        uint dwCookie = 0;

        protected override async Task InitializeAsync(CancellationToken cancellationToken, IProgress<ServiceProgressData> progress)
        {
            
            if (!_initialized)
            {
                // The command initializers and the running document table are used on the main
                // thread.
                await this.JoinableTaskFactory.SwitchToMainThreadAsync(cancellationToken);
                await TalnoRiaDesignerCommand.InitializeAsync(this);
                await TalnoRiaDesignerCommandIRC.InitializeAsync(this);
                await TalnoRiaDesignerCommandAddCSharp.InitializeAsync(this);
                rdt = (IVsRunningDocumentTable)GetGlobalService(typeof(IVsRunningDocumentTable));
                rdt.AdviseRunningDocTableEvents(this, out dwCookie);
                _initialized = true;
            }
        }
        protected override void Dispose(bool disposing)
        {
            if(disposing)
            {    
                // Unsubscribes this package as the event sink and drops the table reference.
                if (rdt != null) rdt.UnadviseRunningDocTableEvents(dwCookie);
                rdt = null;
            }
            base.Dispose(disposing);
        }
        /// <summary>
        /// Takes the first instance ID from 0 to 333 that has no pane and creates a pane there;
        /// with panes at 0 and 2, the new pane gets 1. OpenedManually is set so the Loaded handler
        /// keeps the pane open, and the control gets this package. Returns null when every ID is
        /// taken or when creation returns null.
        /// </summary>
        public ToolWindowPane CreateNewTalnoRiaDesigner()
        {
            for (int i = 0; i <= 333; i++)
            {
                if (FindToolWindow(typeof(TalnoRiaDesigner), i, false) == null)
                {
                    ToolWindowPane result = this.FindToolWindow(typeof(TalnoRiaDesigner), i, true);
                    if (result != null)
                    {
                        TalnoRiaDesigner wnd = (TalnoRiaDesigner)result;
                        wnd.OpenedManually = true;
                        if (wnd.Content is RalraDor.RalraDor)
                        {
                            ((RalraDor.RalraDor)wnd.Content).package = this;
                        }
                    }
                    return result;
                }
            }
            return null;
        }
        /// <summary>
        /// Collects the ClassName of every designer with unsaved changes. Answering No sets
        /// canClose to false and keeps the IDE open. Answering Yes, or having no changes, defers to
        /// the base class.
        /// </summary>
        protected override int QueryClose(out bool canClose)
        {
            List<string> changed = new List<string>();
            for (int i = 0; i <= 333; i++)
            {
                ToolWindowPane twp = FindToolWindow(typeof(TalnoRiaDesigner), i, false);
                if (twp != null)
                {
                    if (twp.Content is RalraDor.RalraDor)
                    {
                        if (((RalraDor.RalraDor)twp.Content).HasChanges)
                        {
                            changed.Add(((RalraDor.RalraDor)twp.Content).ClassName);
                        }
                    }

                }
            }
               
            if (changed.Count > 0)
            {
                string s = "";
                // Puts each changed class name on its own line of the message.
                foreach (string x in changed) s += "\r\n" + x;
                if (MessageBox.Show("Following Classes in Visual Designer" + s + "\r\nhave been changed!\r\n\r\nDiscard changes?", "Unsaved changes!", MessageBoxButton.YesNo) != MessageBoxResult.Yes)
                {
                    canClose = false;
                    return VSConstants.S_OK;
                }
            }
            return base.QueryClose(out canClose);

        }
        #region IVsRunningDocTableEvents members
        public int OnAfterAttributeChange(uint docCookie, uint grfAttribs)
        {
            return VSConstants.S_OK;
        }

        public int OnAfterDocumentWindowHide(uint docCookie, IVsWindowFrame pFrame)
        {
            return VSConstants.S_OK;
        }

        public int OnAfterFirstDocumentLock(uint docCookie, uint dwRDTLockType, uint dwReadLocksRemaining, uint dwEditLocksRemaining)
        {
            return VSConstants.S_OK;
        }

        public int OnAfterSave(uint docCookie)
        {
            return VSConstants.S_OK;
        }

        /// <summary>
        /// Acts only while the document window is not yet visible. Unlike the commands, the
        /// extension test here is case-sensitive and untrimmed, so ".DTOVX" is not intercepted.
        /// </summary>
        public int OnBeforeDocumentWindowShow(uint docCookie, int fFirstShow, IVsWindowFrame pFrame)
        {
            EnvDTE.Window window = VsShellUtilities.GetWindowObject(pFrame);
            if(window != null && !window.Visible)
            {

                EnvDTE.Document document = window.Document;
                
                if (document != null && Path.GetExtension(document.FullName) == ".dtovx")
                {
                    string libfile = document.FullName;
                    // A null selection closes the document frame unopened and returns S_FALSE.
                    RalraDor.RalraDor.SelectedClass cls = RalraDor.RalraDor.SelectLibClass(libfile);
                    if(cls == null)
                    {
                        pFrame.CloseFrame((uint)__FRAMECLOSE.FRAMECLOSE_NoSave);
                        return VSConstants.S_FALSE;
                    }

                    EnvDTE80.DTE2 DTE = (EnvDTE80.DTE2)GetGlobalService(typeof(EnvDTE.DTE));
                    if (DTE == null) return VSConstants.S_FALSE;
                    // A file that is not part of the open solution gets a null item and is closed
                    // the same way.
                    EnvDTE.ProjectItem item = DTE.Solution.FindProjectItem(libfile);
                    if(item == null)
                    {
                        pFrame.CloseFrame((uint)__FRAMECLOSE.FRAMECLOSE_NoSave);
                        return VSConstants.S_FALSE;
                    }
                    // Looks for an existing pane with the same library path (trimmed, lower case)
                    // and the same class name. If one is found, that pane is brought forward and
                    // the document frame is closed instead of opening a duplicate.
                    for (int i = 0; i <= 333; i++)
                    {

                        ToolWindowPane result = FindToolWindow(typeof(TalnoRiaDesigner), i, false);
                        if (result != null) {

                            RalraDor.RalraDor wnd = (RalraDor.RalraDor)((TalnoRiaDesigner)result).Content;
                            if ((wnd.ClassLib ?? "").Trim().ToLower() == (libfile ?? "").Trim().ToLower())
                            {
                                if((wnd.ClassName ?? "") == cls.name)
                                {
                                    ((IVsWindowFrame)result.Frame).Show();
                                    pFrame.CloseFrame((uint)__FRAMECLOSE.FRAMECLOSE_NoSave);
                                    return VSConstants.S_OK;
                                }
                            }
                        }
                    }
                    // Otherwise a new pane is created, with libfile, dtovclass and DoOpen set
                    // before it is shown, so its Loaded handler calls Open.
                    ToolWindowPane window1 = CreateNewTalnoRiaDesigner();

                    if ((window1 == null) || (window1.Frame == null))
                    {
                        throw new NotSupportedException("Cannot create tool window");
                    }
                    ((TalnoRiaDesigner)window1).libfile = libfile;
                    ((TalnoRiaDesigner)window1).dtovclass = cls.name;
                    ((TalnoRiaDesigner)window1).DoOpen = true;
                    IVsWindowFrame windowFrame = (IVsWindowFrame)window1.Frame;

                    try
                    {
                        // ThrowOnFailure turns a failed HRESULT into an exception, so the catch
                        // returns S_FALSE and leaves the document frame open.
                        ErrorHandler.ThrowOnFailure(windowFrame.Show());

                        // The document frame is closed only after the designer has been shown.
                        pFrame.CloseFrame((uint)__FRAMECLOSE.FRAMECLOSE_NoSave);
                    }
                    catch(Exception)
                    {
                        return VSConstants.S_FALSE;
                    }
                }
            }
            return VSConstants.S_OK;
        }

        public int OnBeforeLastDocumentUnlock(uint docCookie, uint dwRDTLockType, uint dwReadLocksRemaining, uint dwEditLocksRemaining)
        {
            return VSConstants.S_OK;
        }
        #endregion
    }
}
