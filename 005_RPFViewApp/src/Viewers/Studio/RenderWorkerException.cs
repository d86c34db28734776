namespace RPFView.App.Viewers.Studio;

/// <summary>A render that failed inside a render worker process, in the worker's own words.</summary>
internal sealed class RenderWorkerException(string message) : Exception(message);
