// TEMPORARY, so the app builds before the classes below arrive; each class goes when its issue brings the real one:
// RenderWorker with issue 13 (the studios).
// None of them does anything: creating one throws.
using System.Windows;
using RPFView.App.Services;
using RPFView.App.ViewModels;

namespace RPFView.App.Viewers.Studio
{
    public static class RenderWorker
    {
        /// <summary>No command line is a worker's until issue 13 brings the render workers.</summary>
        public static bool IsWorkerCommandLine(string[] args) => false;

        public static int Run(string[] args) => throw new NotSupportedException("Render workers come with issue 13.");
    }
}
