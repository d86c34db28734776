/*
 * Drives a studio window through a scripted list of text steps, each written as a verb or as
 * verb:argument, and opens windows set up for such runs. RunAsync waits for the window to go idle
 * before the first step and again after each step, so every step sees the settled result of the
 * one before it. Open builds a window on a new host, places it near the top-left corner without
 * taking focus, and ties the host's disposal to the window closing.
 */
using System.Windows;

namespace RPFView.App.Viewers.Studio.Harness;

public static class StudioHarness
{
    public static async Task RunAsync(DrawableStudioWindow window, IEnumerable<string> steps, TimeSpan? timeout = null)
    {
        ArgumentNullException.ThrowIfNull(window);
        // A null timeout gives a 60-second limit, which applies separately to each idle wait
        // rather than to the whole run.
        TimeSpan limit = timeout ?? TimeSpan.FromSeconds(60);
        await window.WaitIdleAsync(limit);
        foreach (string raw in steps)
        {
            string step = raw.Trim();
            // Only the first colon splits the step, so an argument may itself contain colons; e.g.
            // "image:C:\a.png" gives verb "image" and argument "C:\a.png". A step with no colon
            // gets an empty argument.
            int colon = step.IndexOf(':');
            string verb = colon < 0 ? step : step[..colon];
            string argument = colon < 0 ? "" : step[(colon + 1)..];
            // Verbs match case-insensitively. An unknown verb does nothing, but it still gets the
            // settle delay and the idle wait below.
            switch (verb.ToLowerInvariant())
            {
                case "outfit":
                    await window.LoadDefaultOutfitAsync();
                    break;
                case "slot":
                    window.HarnessSelectSlot(argument);
                    break;
                case "next-drawable":
                    window.HarnessStep(true, 1);
                    break;
                case "prev-drawable":
                    window.HarnessStep(true, -1);
                    break;
                case "next-variation":
                    window.HarnessStep(false, 1);
                    break;
                case "prev-variation":
                    window.HarnessStep(false, -1);
                    break;
                case "tab":
                    window.HarnessTab(argument);
                    break;
                case "search":
                    window.HarnessSearch(argument);
                    break;
                case "image":
                    await window.HarnessApplyImageAsync(argument);
                    break;
                case "texture":
                    // A non-numeric texture argument selects index 0.
                    window.HarnessSelectTexture(int.TryParse(argument, out int n) ? n : 0);
                    break;
                case "mode":
                    window.HarnessMode(argument);
                    break;
                case "save-dialog":
                    // Save and add-model are posted to the dispatcher rather than called directly,
                    // so this step returns without waiting for them and the idle wait below covers
                    // what they start.
                    window.Dispatcher.BeginInvoke(new Action(() => window.HarnessSave()));
                    break;
                case "add-model":
                    window.Dispatcher.BeginInvoke(new Action(() => window.HarnessAddModel()));
                    break;
                case "burst":
                    // Rapid interleaved navigation, to prove a burst of selections loads one final result.
                    int burst = int.TryParse(argument, out int b) ? b : 10;
                    for (int i = 0; i < burst; i++)
                    {
                        // Two steps out of every three move the drawable and the third moves the
                        // variation. With the default count of 10, that gives seven drawable steps
                        // and three variation steps (i = 2, 5, 8), 25 ms apart.
                        window.HarnessStep(i % 3 != 2, 1);
                        await Task.Delay(25);
                    }

                    break;
                case "sleep":
                    // A missing or non-numeric argument sleeps for 500 ms.
                    await Task.Delay(int.TryParse(argument, out int ms) ? ms : 500);
                    break;
            }

            await Task.Delay(150); // Let bindings and commands settle before awaiting work.
            await window.WaitIdleAsync(limit);
        }
    }

    /// <summary>Opens a studio window with a path in it.</summary>
    public static DrawableStudioWindow Open(string modelPath, double width, double height, string? keyFolder = null)
    {
        StudioHarnessHost host = StudioHarnessHost.CreateDefault(keyFolder);
        var window = new DrawableStudioWindow(host)
        {
            Width = width,
            Height = height,
            WindowStartupLocation = WindowStartupLocation.Manual,
            Left = 40,
            Top = 40,
            ShowActivated = false
        };
        // Each window gets its own host, and that host is disposed when the window closes.
        window.Closed += (_, _) => host.Dispose();
        window.ShowAndOpen(modelPath, null);
        return window;
    }
}
