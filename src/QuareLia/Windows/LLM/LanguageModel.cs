/*
 * Holds a per-script linear classifier over hashed text features, reads and writes it in a compact
 * binary format, and calibrates its output. Guess picks the group for the text's dominant script
 * and returns that group's most probable language. Classify hides the "none" class and maps the
 * raw probability through Calibrated onto the shared 0.8/0.9 confidence scale. The embedded model
 * is read once, from the assembly resource, on the first access to Embedded.
 */
namespace QuareLia.Windows.LLM;

internal sealed class LanguageModel
{
    private const uint Magic = 0x4D4C5742;
    private const byte Version = 1;
    public List<Group> Groups { get; } = new();
    internal const string NoLanguage = "none";

    private static readonly Lazy<LanguageModel> EmbeddedModel = new(() =>
    {
        using var stream = typeof(LanguageModel).Assembly.GetManifestResourceStream("QuareLia.LanguageModel.bin") ?? throw new InvalidOperationException("The language model is not embedded.");
        return Read(stream);
    });

    /// <summary>
    /// One script's classifier. Weights is a bucket-major table of 2^Bits rows by Languages.Length
    /// columns, and Bits of zero marks a single-language group with no weights. Bar8 and Bar9 are
    /// the raw probabilities that calibrate to 0.8 and 0.9.
    /// </summary>
    internal sealed class Group
    {
        public LanguageScript Script;
        public string[] Languages = Array.Empty<string>();
        public int Bits;
        public float[] Scales = Array.Empty<float>();
        public float[] Biases = Array.Empty<float>();
        public sbyte[] Weights = Array.Empty<sbyte>();
        public float Bar8 = 0.8f;
        public float Bar9 = 0.9f;
    }

    public (string? Locale, double Probability) Classify(string text)
    {
        var (group, language, probability) = Guess(text);
        return group != null && language != NoLanguage ? (language, Calibrated(group, probability)) : (null, 0);
    }

    internal (Group? Group, string Language, double Probability) Guess(string text)
    {
        var script = LanguageScripts.Dominant(text);
        var group = Groups.Find(candidate => candidate.Script == script);
        if (group == null) return (null, null!, 0);
        // A weightless group answers its first language with certainty, without extracting any
        // features.
        if (group.Bits == 0) return (group, group.Languages[0], 1);
        var probabilities = Probabilities(group, text);
        var index = 0;
        // The strict > keeps the lower index when probabilities tie.
        for (var candidate = 1; candidate < probabilities.Length; candidate++)
            if (probabilities[candidate] > probabilities[index]) index = candidate;
        return (group, group.Languages[index], probabilities[index]);
    }

    internal static LanguageModel Embedded => EmbeddedModel.Value;

    internal static double[] Probabilities(Group group, string text)
    {
        var languages = group.Languages.Length;
        var logits = new double[languages];
        var observations = new double[languages];
        foreach (var (bucket, value) in LanguageFeatures.Extract(text, group.Bits))
        {
            // Extract masks every bucket below 2^Bits, so offset plus candidate stays inside the
            // table that Read allocated.
            var offset = bucket * languages;
            for (var candidate = 0; candidate < languages; candidate++)
                observations[candidate] += value * group.Weights[offset + candidate];
        }
        var maximum = double.NegativeInfinity;
        for (var candidate = 0; candidate < languages; candidate++)
        {
            logits[candidate] = group.Biases[candidate] + group.Scales[candidate] * observations[candidate];
            maximum = Math.Max(maximum, logits[candidate]);
        }
        var total = 0d;
        // Subtracting the largest logit before Exp keeps it from overflowing without changing the
        // softmax result.
        for (var candidate = 0; candidate < languages; candidate++) { logits[candidate] = Math.Exp(logits[candidate] - maximum); total += logits[candidate]; }
        for (var candidate = 0; candidate < languages; candidate++) logits[candidate] /= total;
        return logits;
    }

    internal static double Calibrated(Group group, double probability)
    {
        double bar8 = group.Bar8;
        double bar9 = group.Bar9;
        // Piecewise linear: [0, Bar8] maps to [0, 0.8], [Bar8, Bar9] to [0.8, 0.9], and anything
        // above Bar9 to [0.9, 1]. With Bar8 0.6 and Bar9 0.75, a raw 0.3 gives 0.4 and a raw 0.7
        // gives 0.8 + 0.1 × 0.1 / 0.15 ≈ 0.867. The 1e-9 floors avoid dividing by zero when two
        // bars coincide.
        if (probability <= bar8) return bar8 <= 0 ? LanguageDecision.MinLanguageConfidence : LanguageDecision.MinLanguageConfidence * probability / bar8;
        if (probability <= bar9) return LanguageDecision.MinLanguageConfidence + 0.1 * (probability - bar8) / Math.Max(0.000000001, bar9 - bar8);
        return Math.Min(1, 0.9 + 0.1 * (probability - bar9) / Math.Max(0.000000001, 1 - bar9));
    }

    public static LanguageModel Read(Stream stream)
    {
        using var reader = new BinaryReader(stream, System.Text.Encoding.ASCII, leaveOpen: true);
        // The layout is magic, version byte, then group count byte. Each group has a script byte,
        // a language count byte, each code as a length byte plus ASCII, a bits byte, Bar8 and
        // Bar9. When bits is nonzero, a scale/bias pair per language follows, then the signed
        // weight bytes.
        if (reader.ReadUInt32() != Magic || reader.ReadByte() != Version) throw new InvalidDataException("Not a QuareLia language model.");
        var model = new LanguageModel();
        var groups = reader.ReadByte();
        for (var index = 0; index < groups; index++)
        {
            var group = new Group { Script = (LanguageScript)reader.ReadByte() };
            var languages = reader.ReadByte();
            group.Languages = new string[languages];
            for (var ordinal = 0; ordinal < languages; ordinal++)
                group.Languages[ordinal] = System.Text.Encoding.ASCII.GetString(reader.ReadBytes(reader.ReadByte()));
            group.Bits = reader.ReadByte();
            group.Bar8 = reader.ReadSingle();
            group.Bar9 = reader.ReadSingle();
            if (group.Bits > 0)
            {
                group.Scales = new float[languages];
                group.Biases = new float[languages];
                for (var ordinal = 0; ordinal < languages; ordinal++) { group.Scales[ordinal] = reader.ReadSingle(); group.Biases[ordinal] = reader.ReadSingle(); }
                var quantized = reader.ReadBytes((1 << group.Bits) * languages);
                group.Weights = new sbyte[quantized.Length];
                // BlockCopy reinterprets each stored byte as a signed weight.
                Buffer.BlockCopy(quantized, 0, group.Weights, 0, quantized.Length);
            }
            model.Groups.Add(group);
        }
        return model;
    }

    public void Write(Stream stream)
    {
        using var writer = new BinaryWriter(stream, System.Text.Encoding.ASCII, leaveOpen: true);
        writer.Write(Magic);
        writer.Write(Version);
        // Counts, code lengths and bits are written as single bytes, so each must be at most 255
        // for Read to get the same model back.
        writer.Write((byte)Groups.Count);
        foreach (var group in Groups)
        {
            writer.Write((byte)group.Script);
            writer.Write((byte)group.Languages.Length);
            foreach (var language in group.Languages) { writer.Write((byte)language.Length); writer.Write(System.Text.Encoding.ASCII.GetBytes(language)); }
            writer.Write((byte)group.Bits);
            writer.Write(group.Bar8);
            writer.Write(group.Bar9);
            if (group.Bits != 0)
            {
                for (var ordinal = 0; ordinal < group.Languages.Length; ordinal++) { writer.Write(group.Scales[ordinal]); writer.Write(group.Biases[ordinal]); }
                var quantized = new byte[group.Weights.Length];
                Buffer.BlockCopy(group.Weights, 0, quantized, 0, quantized.Length);
                writer.Write(quantized);
            }
        }
    }
}
