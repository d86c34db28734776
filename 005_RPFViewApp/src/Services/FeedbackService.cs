using System.Net.Http;
using System.Net.Http.Json;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace RPFView.App.Services;

/// <summary>
/// Sends the "Send feedback" form to a PostHog survey.
/// </summary>
/// <remarks>
/// The answers go through PostHog's anonymous <c>/i/v0/e/</c> ingestion as a
/// <c>survey sent</c> event. The event carries the reserved
/// <c>$survey_id</c>/<c>$survey_*</c> properties and the answers, and it is sent
/// under the app's project token. The survey id comes from the build metadata
/// (<see cref="SurveyIdMetadataKey"/>). A build without it reports
/// <see cref="IsAvailable"/> false.
/// </remarks>
public sealed class FeedbackService
{
    public const string SurveyIdMetadataKey = "PostHogFeedbackSurveyId";
    public const int MaxMessageLength = 5000;
    public const int MaxEmailLength = 254;

    /// <summary>The feedback survey's id, baked by the release build; <c>null</c> if this build has none.</summary>
    public static string? BuildSurveyId { get; } = typeof(FeedbackService).Assembly
        .GetCustomAttributes<AssemblyMetadataAttribute>()
        .FirstOrDefault(a => string.Equals(a.Key, SurveyIdMetadataKey, StringComparison.Ordinal))?.Value is { } id
            && !string.IsNullOrWhiteSpace(id)
                ? id.Trim()
                : null;

    private readonly string? _token;
    private readonly string? _surveyId;
    private readonly HttpClient _http;
    private readonly Func<string?> _distinctId;
    private readonly Func<Dictionary<string, object?>> _context;
    private readonly Func<string, string> _scrub;

    public FeedbackService()
        : this(UsageStatistics.BuildToken, BuildSurveyId, new HttpClient { Timeout = TimeSpan.FromSeconds(20) },
            // null → a fresh id is coined and no person profile is made.
            () => UsageStatistics.ActiveDistinctId, UsageStatistics.ContextProperties, CrashReporting.ScrubText) { }

    internal FeedbackService(string? token, string? surveyId, HttpClient http,
        Func<string?> distinctId, Func<Dictionary<string, object?>> context, Func<string, string> scrub)
    {
        _token = token;
        _surveyId = surveyId;
        _http = http;
        _distinctId = distinctId;
        _context = context;
        _scrub = scrub;
    }

    /// <summary>True when this build was given credentials and a survey.</summary>
    public bool IsAvailable => _token is not null && _surveyId is not null;

    /// <summary>
    /// Sends one feedback submission. Throws if the build has no survey or the
    /// submission cannot be delivered; the caller decides how to surface that.
    /// </summary>
    /// <remarks>
    /// The survey's questions are read first so their ids can ride along as
    /// <c>$survey_response_&lt;id&gt;</c> keys. The read is best-effort: if it
    /// fails (or the survey is not listed) the answers still go out, keyed by
    /// position (<c>$survey_response</c>, <c>$survey_response_1</c>, ...).
    /// The message goes through the crash scrubber.
    /// </remarks>
    public async Task SendAsync(FeedbackKind kind, string? message, string? email, CancellationToken ct = default)
    {
        // Both checks mirror IsAvailable; they fail before any network call.
        string token = _token ?? throw new InvalidOperationException("Feedback is not set up in this build.");
        string surveyId = _surveyId ?? throw new InvalidOperationException("Feedback is not set up in this build.");
        // The null-forgiving operator does not guard anything: a null message throws
        // NullReferenceException here.
        string about = _scrub(message!.Trim());
        // Text is scrubbed before it is cut, so the cap applies to the scrubbed form. The cut
        // counts UTF-16 units: 5000 units can end inside a surrogate pair.
        if (about.Length > MaxMessageLength)
        {
            about = about[..MaxMessageLength];
        }
        // Blank or whitespace-only e-mails become null, so they send no answer and are not
        // mentioned in the log line.
        email = string.IsNullOrWhiteSpace(email) ? null : email.Trim();
        if (email is { Length: > MaxEmailLength })
        {
            email = email[..MaxEmailLength];
        }

        // This happens before the event is built, so with a 20 s client timeout a submission can
        // take up to two timeouts.
        var survey = await FindSurveyAsync(token, surveyId, ct).ConfigureAwait(false);

        // The usage-statistics context first, then the survey's own properties.
        var properties = new JsonObject();
        // Context entries go in first, so a context key with the same name as a survey property
        // below is overwritten by it.
        foreach (var (key, value) in _context())
        {
            properties[key] = JsonValue.Create(value);
        }
        properties["$lib"] = "rpfview";
        properties["$geoip_disable"] = true;
        properties["$survey_id"] = surveyId;
        // A fresh id per call, so every send is a separate submission, even for repeated identical
        // feedback.
        properties["$survey_submission_id"] = Guid.NewGuid().ToString();
        // Mark the submission complete.
        properties["$survey_completed"] = true;
        // The iteration is sent only when the survey listing reported one.
        if (survey?.Iteration is { } iteration)
        {
            properties["$survey_iteration"] = iteration;
        }

        // Answer order is kind, message, e-mail; it lines up by index with the survey's questions.
        string?[] answers = [kind.ToString(), about, email];
        var questions = new JsonArray();
        for (int i = 0; i < answers.Length; i++)
        {
            (string Id, string Question)? q = survey is not null && i < survey.Questions.Count ? survey.Questions[i] : null;
            if (q is not null)
            {
                questions.Add(new JsonObject { ["id"] = q.Value.Id, ["question"] = q.Value.Question });
            }
            // A null answer (no e-mail) adds no response key, but its question, if known, is still
            // listed.
            if (answers[i] is { } answer)
            {
                // A question id found at this position wins. Otherwise the keys are positional: 0
                // → "$survey_response", 1 → "$survey_response_1", 2 → "$survey_response_2". The
                // order of answers must match the survey's question order.
                string key = q is { Id: var id }
                    ? $"$survey_response_{id}"
                    : i == 0 ? "$survey_response" : $"$survey_response_{i}";
                properties[key] = answer;
            }
        }
        // With no survey info the property is left out entirely rather than sent empty.
        if (questions.Count > 0)
        {
            properties["$survey_questions"] = questions;
        }

        string? distinctId = _distinctId();
        // A null distinct id gets a coined "feedback-<guid>", which is new on every send.
        if (distinctId is null)
        {
            // No id to reuse: a coined id gets no person profile.
            distinctId = $"feedback-{Guid.NewGuid()}";
            properties["$process_person_profile"] = false;
        }

        var payload = new JsonObject
        {
            ["api_key"] = token,
            ["event"] = "survey sent",
            ["distinct_id"] = distinctId,
            ["timestamp"] = DateTimeOffset.UtcNow.ToString("O"),
            ["properties"] = properties,
        };
        HttpResponseMessage response = await _http
            .PostAsJsonAsync(new Uri(UsageStatistics.Host, "i/v0/e/"), payload, ct)
            .ConfigureAwait(false);
        // The response is disposed whether or not the status check throws. A non-success status
        // surfaces as HttpRequestException to the caller.
        try
        {
            response.EnsureSuccessStatusCode();
            AppLog.Info($"Feedback sent ({kind}{(email is null ? "" : ", with an email address")}).");
        }
        finally
        {
            response.Dispose();
        }
    }

    /// <summary>The two things a survey-sent event needs beyond the answers.</summary>
    private sealed record SurveyInfo(IReadOnlyList<(string Id, string Question)> Questions, int? Iteration);

    /// <summary>
    /// Reads the survey's question ids from the public survey definition,
    /// readable with the project token alone. <c>null</c> on any problem (a
    /// survey that is not listed included): sending proceeds with index keys.
    /// </summary>
    private async Task<SurveyInfo?> FindSurveyAsync(string token, string surveyId, CancellationToken ct)
    {
        try
        {
            using HttpResponseMessage response = await _http
                .GetAsync(new Uri(UsageStatistics.Host, $"api/surveys/?token={Uri.EscapeDataString(token)}"), ct)
                .ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                return null;
            }
            using JsonDocument document = JsonDocument.Parse(await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false));
            if (!document.RootElement.TryGetProperty("surveys", out JsonElement surveys) || surveys.ValueKind != JsonValueKind.Array)
            {
                return null;
            }
            foreach (JsonElement survey in surveys.EnumerateArray())
            {
                // GetString throws if the id is neither a string nor null. Surveys whose id
                // differs are skipped.
                if (!survey.TryGetProperty("id", out JsonElement id) || id.GetString() != surveyId)
                {
                    continue;
                }
                var questions = new List<(string Id, string Question)>();
                if (survey.TryGetProperty("questions", out JsonElement questionList) && questionList.ValueKind == JsonValueKind.Array)
                {
                    foreach (JsonElement question in questionList.EnumerateArray())
                    {
                        // Questions without a string id are dropped. That shifts later questions
                        // down one position against the answers.
                        if (question.TryGetProperty("id", out JsonElement qid) && qid.GetString() is { } key)
                        {
                            questions.Add((key, question.TryGetProperty("question", out JsonElement text) ? text.GetString() ?? "" : ""));
                        }
                    }
                }
                int? iteration = survey.TryGetProperty("current_iteration", out JsonElement it)
                    && it.ValueKind == JsonValueKind.Number ? it.GetInt32() : null;
                return new SurveyInfo(questions, iteration);
            }
            // Reached when the listing returns successfully but no entry has this id.
            AppLog.Info($"Feedback survey {surveyId} is not listed by PostHog (not launched?); sending with index keys.");
            return null;
        }
        catch (Exception ex) when ((ex is HttpRequestException or JsonException or TaskCanceledException) && !ct.IsCancellationRequested)
        {
            AppLog.Info("The feedback survey could not be read; sending with index keys. " + ex.Message);
            return null;
        }
    }
}
