/*
 * Hosts a RalraDor user control in a tool window pane that either creates a new class or opens an
 * existing one when it first loads, and closes its own frame if that step fails. The four public
 * fields must be set before the frame is shown, because the Loaded handler reads them once.
 * OnClose runs when the frame is about to close and asks whether to save unsaved changes;
 * returning E_ABORT keeps the frame open. Dispose passes the call on to the control.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;

namespace TalnoRia
{
    [Guid("0ad4aff1-46f4-4dd0-9b8a-c550cf10192b")]
    public class TalnoRiaDesigner : ToolWindowPane, IVsWindowFrameNotify2
    {
       
        /// <summary>
        /// When true, the Loaded handler opens class dtovclass from libfile; when false, it calls
        /// Create with libfile instead.
        /// </summary>
        public bool DoOpen = false;
        /// <summary>
        /// Set to true by the package's CreateNewTalnoRiaDesigner; a pane created any other way
        /// closes itself as soon as it loads.
        /// </summary>
        public bool OpenedManually = false;
        public string libfile = "";
        public string dtovclass = "";
       
        public TalnoRiaDesigner() : base(null)
        {
            this.Caption = "DataOdyssey Visual";
            RalraDor.RalraDor userControl = new RalraDor.RalraDor();
            this.Content = userControl;

            userControl.toolWindowPane = this;
            userControl.Loaded += (s, a) =>
            {
                // The control's own flag makes this setup run only once, even if Loaded fires
                // again.
                if (userControl._Loaded) return;
                userControl._Loaded = true;

                IVsWindowFrame fr = (IVsWindowFrame)this.Frame;
                
                if (!OpenedManually)
                {
                    fr.CloseFrame((uint)__FRAMECLOSE.FRAMECLOSE_NoSave);
                    return;
                }

                Guid guid = Guid.Empty;
                // Sets the size to 1000 by 800 at offset 5,5; the empty guid only fills the ref
                // parameter that the interop signature requires.
                fr.SetFramePos(VSSETFRAMEPOS.SFP_fSize, ref guid, 5, 5, 1000, 800);

                if (!DoOpen)
                {
                    if (!userControl.Create(libfile))
                    {
                        fr.CloseFrame((uint)__FRAMECLOSE.FRAMECLOSE_NoSave);
                        return;
                    }
                }
                else
                {
                    if (!userControl.Open(libfile, dtovclass))
                    {
                        fr.CloseFrame((uint)__FRAMECLOSE.FRAMECLOSE_NoSave);
                    }
                    else
                    {
                        userControl.CloseJSon();
                    }
                    // Cleared whether Open succeeded or not; the Create branch leaves libfile as
                    // it was.
                    libfile = "";
                    dtovclass = "";
                }
            };

            userControl.Unloaded += (s, a) =>
            {            
                // Collects, waits for finalizers, then collects again, so objects released by
                // those finalizers are reclaimed too.
                GC.Collect();
                GC.WaitForPendingFinalizers();
                GC.Collect();
            };
        }
        
        /// <summary>
        /// The shell calls this before closing the frame; E_ABORT cancels the close. Yes saves the
        /// class, and on success also generates C# if GenOnSave is set. No discards the changes.
        /// Cancel, or closing the box, returns E_ABORT.
        /// </summary>
        public int OnClose(ref uint pgrfSaveOptions)
        {
            if (Content is RalraDor.RalraDor && ((RalraDor.RalraDor)Content).HasChanges)
            {
                MessageBoxResult result = MessageBox.Show("Class " + ((RalraDor.RalraDor)Content).ClassName + " in Visual Designer has been modified. Save changes ?", "Unsaved changes!", MessageBoxButton.YesNoCancel, MessageBoxImage.Warning);
                switch (result)
                {
                    case MessageBoxResult.Yes :
                        try
                        {
                            if (((RalraDor.RalraDor)Content).Save())
                            {
                                // GenOnSave is static, so one setting applies to every designer.
                                if (RalraDor.RalraDor.GenOnSave)
                                {
                                    RalraDor.RalraDor.GenerateCS(((RalraDor.RalraDor)Content).ClassLib);
                                }
                            }
                            else return VSConstants.E_ABORT;
                        }
                        catch (Exception error)
                        {
                            MessageBox.Show("Unable to save document " + ((RalraDor.RalraDor)Content).ClassLib + "\r\n\r\n" + error.Message);
                            return VSConstants.E_ABORT;
                        }
                        return VSConstants.S_OK;

                    case MessageBoxResult.No :
                        return VSConstants.S_OK;

                    default :
                        return VSConstants.E_ABORT;
                }
            }
            return VSConstants.S_OK;
        }

        protected override void Dispose(bool disposing)
        {
            if (Content is RalraDor.RalraDor) ((RalraDor.RalraDor)Content).Dispose(disposing);
            base.Dispose(disposing);
        }
        
    }
}
