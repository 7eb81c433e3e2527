// Stand-in for Community.VisualStudio.Toolkit, which no package registry here serves: only the members this
// extension calls (VS.Documents.OpenAsync / GetDocumentViewAsync, DocumentView, WindowFrame.CloseFrameAsync),
// doing their work through the Visual Studio SDK packages the project references.
using System;
using System.Threading.Tasks;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.TextManager.Interop;
using Task = System.Threading.Tasks.Task;

namespace Community.VisualStudio.Toolkit
{
    public static class VS
    {
        public static Documents Documents { get; } = new Documents();
    }

    public class Documents
    {
        // the IVsUserData key under which a text view's frame holds its IWpfTextViewHost
        private static Guid guidIWpfTextViewHost = new Guid("8C40265E-9FDB-4f54-A0FD-EBB72B7D0476");

        /// <summary>
        /// In this stub OpenAsync returns no DocumentView, unlike the toolkit's OpenAsync, which
        /// gives the opened document's view.
        /// </summary>
        public async Task OpenAsync(string file)
        {
            await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync();
            VsShellUtilities.OpenDocument(ServiceProvider.GlobalProvider, file);
        }

        public async Task<DocumentView> GetDocumentViewAsync(string file)
        {
            await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync();
            if (!VsShellUtilities.IsDocumentOpen(ServiceProvider.GlobalProvider, file, Guid.Empty, out _, out _, out IVsWindowFrame frame) || frame == null)
                return null;
            IWpfTextView textView = null;
            if (VsShellUtilities.GetTextView(frame) is IVsUserData userData
                && userData.GetData(ref guidIWpfTextViewHost, out object host) == 0)
                textView = (host as IWpfTextViewHost)?.TextView;
            return new DocumentView { TextView = textView, WindowFrame = new WindowFrame(frame) };
        }
    }

    public class DocumentView
    {
        public IWpfTextView TextView { get; set; }
        public WindowFrame WindowFrame { get; set; }
    }

    /// <summary>
    /// Only PromptSave exists in this stub; the toolkit's FrameCloseOption also offers NoSave and
    /// SaveIfDirty.
    /// </summary>
    public enum FrameCloseOption
    {
        PromptSave = __FRAMECLOSE.FRAMECLOSE_PromptSave
    }

    public class WindowFrame
    {
        private readonly IVsWindowFrame frame;

        public WindowFrame(IVsWindowFrame frame) { this.frame = frame; }

        public async Task CloseFrameAsync(FrameCloseOption option)
        {
            await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync();
            frame.CloseFrame((uint)option);
        }
    }
}
