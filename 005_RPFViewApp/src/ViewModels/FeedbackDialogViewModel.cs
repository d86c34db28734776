using System.Diagnostics.CodeAnalysis;
using System.Text.RegularExpressions;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RPFView.App.Services;

namespace RPFView.App.ViewModels;

/// <summary>
/// The backing state of the anonymous feedback dialog: a category, the message text and an
/// optional contact address. The address is checked as soon as it changes, so the dialog can show
/// an error the moment the entry is wrong. The dialog awaits <see cref="SendAsync"/> and decides
/// what to say once it is over.
/// </summary>
public sealed partial class FeedbackDialogViewModel : ObservableObject
{
    private readonly FeedbackService _feedback;
    private CancellationTokenSource? _cts;

    public FeedbackDialogViewModel(FeedbackService feedback)
    {
        _feedback = feedback;
    }

    /// <summary>Longest accepted message.</summary>
    public int MaxMessageLength => FeedbackService.MaxMessageLength;

    /// <summary>Longest accepted email address.</summary>
    public int MaxEmailLength => FeedbackService.MaxEmailLength;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsProblem))]
    private FeedbackKind _kind;

    public bool IsProblem => Kind == FeedbackKind.Problem;

    /// <summary>The free text of the report or request; required, everything else is optional.</summary>
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(SendCommand))]
    private string _message = string.Empty;

    /// <summary>The optional contact address.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(EmailError)), NotifyCanExecuteChangedFor(nameof(SendCommand))]
    private string _email = string.Empty;

    /// <summary>
    /// The reason the entered address can not be used, or <see langword="null"/> while it is
    /// usable or empty. Deliberately forgiving: this only catches the obvious slips.
    /// </summary>
    public string? EmailError
    {
        get
        {
            // An empty or blank address is valid, since a reply is optional.
            if (string.IsNullOrWhiteSpace(Email))
                return null;

            return EmailPattern().IsMatch(Email.Trim())
                ? null
                : "This does not look like an email address. Leave it empty if you don't want a reply.";
        }
    }

    /// <summary>
    /// Changing IsSending re-evaluates CanSend, which disables the button while a send is running.
    /// </summary>
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(SendCommand))]
    public partial bool IsSending { get; private set; }

    /// <summary>The sentence shown below the buttons when an attempt went wrong; otherwise empty.</summary>
    [ObservableProperty]
    public partial string? ErrorText { get; private set; }

    /// <summary>True once the feedback was sent.</summary>
    public bool Sent { get; private set; }

    /// <summary>Raised once when the dialog should close, e.g. after a successful send.</summary>
    public event EventHandler? CloseRequested;

    /// <summary>
    /// Because EmailError depends on Email, changing the address also re-evaluates whether sending
    /// is allowed.
    /// </summary>
    private bool CanSend()
        => !IsSending
           && !string.IsNullOrWhiteSpace(Message)
           && EmailError == null;

    [RelayCommand(CanExecute = nameof(CanSend))]
    private async Task SendAsync()
    {
        // Each send gets its own token source, so the catch and finally below act on this
        // attempt's source even if _cts is replaced.
        var cts = new CancellationTokenSource();
        _cts = cts;
        IsSending = true;
        ErrorText = null;

        try
        {
            await _feedback.SendAsync(Kind, Message, Email, cts.Token).ConfigureAwait(true);
            Sent = true;
            CloseRequested?.Invoke(this, EventArgs.Empty);
        }
        catch (OperationCanceledException) when (cts.IsCancellationRequested)
        {
            // The dialog closed while the message was on its way; nothing left to show.
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            AppLog.Warn("Feedback could not be sent.", ex);
            ErrorText = "Your feedback could not be sent. Check your internet connection and try again. Your text is still here.";
        }
        finally
        {
            // Cleared before disposal so OnClosed never cancels a disposed source after the send
            // is over.
            _cts = null;
            cts.Dispose();
            // Reset last, so SendCommand stays disabled until the attempt is fully cleaned up and
            // cannot start a second send.
            IsSending = false;
        }
    }

    /// <summary>Cancels an in-flight send so a closing window does not wait for the network.</summary>
    public void OnClosed() => _cts?.Cancel();

    [GeneratedRegex(@"^[^@\s]+@[^@\s]+\.[^@\s]+$")]
    private static partial Regex EmailPattern();
}
