// Stands in for the maker's PIIMasker library (not in the repository, served by no registry).
// The maker's filter runs a GLiNER model on ONNX Runtime; this one finds entities with the rules
// of PIIMasking.EntityFinder. The ONNX session loaders callers pass are accepted and not run.
using System.Text;
using Microsoft.ML.OnnxRuntime;
using PIIMasking;

namespace PIIMasker;

/// <summary>
/// Masks personal data over one model directory: each entity becomes a <c>[LABEL_n]</c>
/// placeholder, numbered per label in the order the entities first appear across all the fields
/// of one call, the same value getting the same placeholder everywhere; the restore map gives each
/// placeholder its text back. Placeholders already in a field (such as the app's own
/// <c>[USER]</c>) are left as they are, and no new number repeats one a field already spells.
/// </summary>
public sealed class PrivacyFilter : IPrivacyFilter, IDisposable
{
    /// <summary>One sample per kind, the text the probe must find in it, and its label.</summary>
    private static readonly (string Kind, string Label, string Sample, string Expected)[] ProbeCases =
    [
        ("name", EntityFinder.Name, "Hi Ana Popescu, see you at noon.", "Ana Popescu"),
        ("email", EntityFinder.Email, "Write to jane.doe@example.com today.", "jane.doe@example.com"),
        ("phone", EntityFinder.Phone, "Call me on +1 415-555-0142 after lunch.", "+1 415-555-0142"),
        ("address", EntityFinder.Address, "I moved to 221B Baker Street last year.", "221B Baker Street"),
        ("date of birth", EntityFinder.DateOfBirth, "I was born on 3 May 1985 in Cluj.", "3 May 1985"),
        ("social security number", EntityFinder.SocialSecurity, "My SSN is 123-45-6789.", "123-45-6789"),
    ];

    private readonly string directory;
    private readonly MaskerLogging logging;
    private readonly TimeSpan timeout;
    private readonly EntityFinder finder;
    private readonly string version;
    // Accepted for the maker's signature: the GPU session, its CPU redo, and the token length
    // up to which the GPU is trusted. The stand-in has no tensors to run on them.
    private readonly Func<string, InferenceSession>? primary;
    private readonly Func<string, InferenceSession>? fallback;
    private readonly int checkLength;
    private readonly bool maskOnLabelsOnly;
    private volatile bool disposed;

    /// <summary>Opens the model in <paramref name="directory"/>; throws
    /// <see cref="InvalidDataException"/> when it is incomplete or is not the version
    /// <paramref name="pin"/> names.</summary>
    public PrivacyFilter(
        string directory,
        ModelPin pin,
        MaskerConfig config,
        MaskerLogging logging,
        TimeSpan timeout,
        Func<string, InferenceSession>? primary = null,
        Func<string, InferenceSession>? fallback = null,
        int checkLength = 0,
        bool maskOnLabelsOnly = false)
    {
        ArgumentNullException.ThrowIfNull(pin);
        ArgumentNullException.ThrowIfNull(config);
        var manifest = ModelManifest.Read(directory);
        if (manifest.Version != pin.Version)
            throw new InvalidDataException($"{directory} holds model {manifest.Version}, not the pinned {pin.Version}");
        if (!manifest.FilesPresent(directory))
            throw new InvalidDataException($"{directory} is missing a file of model {manifest.Version}");
        this.directory = directory;
        this.logging = logging;
        this.timeout = timeout;
        this.primary = primary;
        this.fallback = fallback;
        this.checkLength = checkLength;
        this.maskOnLabelsOnly = maskOnLabelsOnly;
        version = manifest.Version;
        finder = new EntityFinder(manifest.Labels);
        logging.Diagnostic?.Invoke($"privacy: model {version} opened ({manifest.Labels.Count} labels, rule-based stand-in)");
    }

    /// <summary>The masked fields and their restore map; null when masking overran the time-out.
    /// A cancelled <paramref name="cancellationToken"/> throws.</summary>
    public async Task<PrivacyMaskResult?> MaskAsync(IReadOnlyList<string> fields, CancellationToken cancellationToken)
    {
        ObjectDisposedException.ThrowIf(disposed, this);
        using var bounded = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        bounded.CancelAfter(timeout);
        try
        {
            return await Task.Run(() => Mask(fields, bounded.Token), bounded.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            logging.Diagnostic?.Invoke($"privacy: masking {fields.Count} field(s) overran {timeout.TotalSeconds:0.#} s; declined");
            return null;
        }
    }

    /// <summary>Runs one masking pass, so the first real request finds everything loaded.</summary>
    public async Task WarmUpAsync(CancellationToken cancellationToken = default) =>
        await MaskAsync([ProbeCases[0].Sample], cancellationToken).ConfigureAwait(false);

    /// <summary>Masks one sample of each kind and checks the kind's text was replaced and comes
    /// back on restore.</summary>
    public async Task<ModelProbeResult> ProbeAsync(CancellationToken cancellationToken)
    {
        var detected = new List<string>();
        var failed = new List<string>();
        foreach (var (kind, label, sample, expected) in ProbeCases)
        {
            var masked = await MaskAsync([sample], cancellationToken).ConfigureAwait(false);
            var found = masked is not null
                && masked.Restore.Any(pair => pair.Value == expected && pair.Key.StartsWith("[" + label + "_", StringComparison.Ordinal))
                && !masked.Fields[0].Contains(expected, StringComparison.Ordinal)
                && Restore(masked.Fields[0], masked.Restore) == sample;
            (found ? detected : failed).Add(kind);
        }
        if (failed.Count > 0)
            logging.Diagnostic?.Invoke($"privacy: model {version} in {directory} missed: {string.Join(", ", failed)}");
        return new ModelProbeResult(true, detected, failed);
    }

    /// <summary>Puts back every placeholder of <paramref name="restore"/> that
    /// <paramref name="text"/> spells; other text, unknown placeholders included, stays.</summary>
    public static string Restore(string text, IReadOnlyDictionary<string, string> restore)
    {
        if (restore.Count == 0 || !text.Contains('['))
            return text;
        var result = new StringBuilder(text.Length);
        var copied = 0;
        for (var open = text.IndexOf('['); open >= 0; open = text.IndexOf('[', open + 1))
        {
            var close = text.IndexOf(']', open + 1);
            if (close < 0)
                break;
            if (open < copied || !restore.TryGetValue(text[open..(close + 1)], out var original))
                continue;
            result.Append(text, copied, open - copied).Append(original);
            copied = close + 1;
        }
        return result.Append(text, copied, text.Length - copied).ToString();
    }

    public void Dispose() => disposed = true;

    private PrivacyMaskResult Mask(IReadOnlyList<string> fields, CancellationToken token)
    {
        var found = new List<Entity>[fields.Count];
        for (var index = 0; index < fields.Count; index++)
        {
            token.ThrowIfCancellationRequested();
            found[index] = finder.Find(fields[index]);
        }
        finder.Spread(fields, found);

        // Numbers a field already spells are not handed out again.
        var spelled = new HashSet<string>(fields.SelectMany(field =>
            System.Text.RegularExpressions.Regex.Matches(field, @"\[[A-Z][A-Z0-9_]*\]").Select(m => m.Value)), StringComparer.Ordinal);
        var tokens = new Dictionary<(string Label, string Value), string>();
        var next = new Dictionary<string, int>(StringComparer.Ordinal);
        var restore = new Dictionary<string, string>(StringComparer.Ordinal);
        var masked = new string[fields.Count];
        for (var index = 0; index < fields.Count; index++)
        {
            var text = fields[index];
            var output = new StringBuilder(text.Length);
            var copied = 0;
            foreach (var entity in found[index])
            {
                var value = text[entity.Start..entity.End];
                if (!tokens.TryGetValue((entity.Label, value), out var placeholder))
                {
                    var number = next.GetValueOrDefault(entity.Label);
                    do placeholder = $"[{entity.Label}_{++number}]";
                    while (spelled.Contains(placeholder));
                    next[entity.Label] = number;
                    tokens[(entity.Label, value)] = placeholder;
                    restore[placeholder] = value;
                }
                output.Append(text, copied, entity.Start - copied).Append(placeholder);
                copied = entity.End;
            }
            masked[index] = output.Append(text, copied, text.Length - copied).ToString();
        }
        logging.Trace?.Invoke($"privacy: masked {fields.Count} field(s): " + (restore.Count == 0 ? "nothing found"
            : string.Join(", ", restore.Keys.GroupBy(key => key[1..key.LastIndexOf('_')]).Select(group => $"{group.Key}×{group.Count()}"))));
        return new PrivacyMaskResult(masked, restore);
    }
}
