// Stands in for the maker's PIIMasker library (not in the repository, served by no registry).
// The maker's library finds entities with a GLiNER model; this stand-in finds them with rules:
// patterns for the structured kinds, and for names only what a cue in the text gives away.
using System.Text.RegularExpressions;

namespace PIIMasking;

/// <summary>One entity: the UTF-16 range [<see cref="Start"/>, <see cref="End"/>) of a field
/// and its label.</summary>
internal readonly record struct Entity(int Start, int End, string Label);

/// <summary>
/// Finds the entities of the labels a model lists. Kinds are tried in a fixed order (e-mail,
/// social security number, date of birth, address, phone, name); a span never overlaps an earlier
/// one or a placeholder already in the text (<c>[USER]</c>, <c>[NAME_1]</c>).
/// Names are found after a greeting ("Hi Ana"), before a sign-off line ("Best,\nAna Pop"), after
/// "my name is", after a mention sign ("@Ana"), and as a field that is nothing but two or three
/// capitalised words (a sender); a name found once is then found wherever it recurs.
/// </summary>
internal sealed class EntityFinder
{
    internal const string Name = "NAME";
    internal const string Email = "EMAIL_ADDRESS";
    internal const string Phone = "PHONE_NUMBER";
    internal const string Address = "ADDRESS";
    internal const string DateOfBirth = "DATE_OF_BIRTH";
    internal const string SocialSecurity = "SOCIAL_SECURITY_NUMBER";

    private const string Word = @"\p{Lu}(?:\p{Ll}+|(?=['’]\p{Lu}))(?:[-'’]\p{Lu}?\p{Ll}+)*";
    private const string Title = @"(?:(?:Mr|Mrs|Ms|Miss|Dr|Prof)\.?[ \t]+)?";
    private const string Month = "(?:January|February|March|April|May|June|July|August|September|October|November|December|Jan|Feb|Mar|Apr|Jun|Jul|Aug|Sept|Sep|Oct|Nov|Dec)";
    private const RegexOptions Options = RegexOptions.CultureInvariant | RegexOptions.Compiled;

    private static readonly Regex Placeholder = new(@"\[[A-Z][A-Z0-9_]*\]", Options);

    private static readonly Regex EmailPattern = new(
        @"(?<![\p{L}\p{N}._%+'\-])[\p{L}\p{N}_%+'\-][\p{L}\p{N}._%+'\-]*[@＠][\p{L}\p{N}](?:[\p{L}\p{N}\-]*[\p{L}\p{N}])?(?:\.[\p{L}\p{N}](?:[\p{L}\p{N}\-]*[\p{L}\p{N}])?)+", Options);

    private static readonly Regex SocialSecurityPattern = new(
        @"(?<![\d-])\d{3}-\d{2}-\d{4}(?![\d-])|(?i:\b(?:ssn|social[ \t]+security(?:[ \t]+(?:number|no\.?))?))[ \t]*(?:is|:|#)?[ \t]*(?<number>\d{9}|\d{3}[ ]\d{2}[ ]\d{4})(?!\d)", Options);

    private static readonly Regex DateOfBirthPattern = new(
        @"\b(?:born|date[ \t]+of[ \t]+birth|birth[ \t]*date|birthday|d\.o\.b\.?|dob|n[ăa]scut[ăa]?|data[ \t]+na[șs]terii)\b(?:[ \t]*(?:is|was|on|the|pe|la|în|in)\b|[ \t]*[:\-–])*[ \t]*" +
        @"(?<date>\d{1,2}[./-]\d{1,2}[./-](?:\d{4}|\d{2})|\d{4}-\d{1,2}-\d{1,2}|\d{1,2}(?:st|nd|rd|th)?[ \t]+(?:of[ \t]+)?" + Month + @"\.?(?:,?[ \t]+\d{4})?|" + Month + @"\.?[ \t]+\d{1,2}(?:st|nd|rd|th)?(?:,?[ \t]+\d{4})?|" + Month + @"[ \t]+\d{4})(?!\d)",
        Options | RegexOptions.IgnoreCase);

    private static readonly Regex AddressPattern = new(
        // 221B Baker Street, London NW1 6XE / 1600 Pennsylvania Ave NW, Washington, DC 20500
        @"\b\d{1,5}[A-Za-z]?(?:[ \t]+\p{Lu}[\p{L}'’.\-]*){1,4}[ \t]+(?:Street|St|Avenue|Ave|Road|Rd|Boulevard|Blvd|Lane|Ln|Drive|Dr|Court|Ct|Way|Place|Pl|Terrace|Square|Sq|Parkway|Pkwy|Highway|Hwy|Close|Crescent)\b\.?" +
        @"(?:[ \t]+(?:NW|NE|SW|SE|N|S|E|W)\b)?(?:,?[ \t]+(?:Apt|Apartment|Suite|Unit)\.?[ \t]*#?\w+)?(?:,[ \t]*\p{Lu}\p{Ll}+(?:[ \t]+\p{Lu}\p{Ll}+)*(?:,?[ \t]+[A-Z]{2})?(?:[ \t]+(?:\d{5}(?:-\d{4})?|[A-Z]{1,2}\d[A-Z\d]?[ \t]+\d[A-Z]{2}))?)?" +
        // Strada Lipscani nr. 5 / Rue de Rivoli 12 / Via Roma, 3
        @"|\b(?:Strada|Str\.|Calea|Bulevardul|Bd\.|Aleea|Șoseaua|Soseaua|Rue|Via|Calle|Avenida|Rua)(?:[ \t]+(?:de|del|della|du|des|la|le)?[ \t]*\p{Lu}[\p{L}'’.\-]*){1,4},?[ \t]*(?:nr\.?|no\.?|n\.)?[ \t]*\d{1,5}[A-Za-z]?\b" +
        // Hauptstraße 5
        @"|\b\p{Lu}\p{Ll}+(?:straße|strasse|str\.|weg|gasse|platz|allee)[ \t]+\d{1,5}[a-z]?\b",
        Options);

    private static readonly Regex PhonePattern = new(
        @"(?<![\p{L}\p{N}+.\-/])(?:\+|00)?\(?\d[\d \u00A0().\-/]{5,}\d(?![\p{L}\p{N}])", Options);

    private static readonly Regex IPv4 = new(@"^\d{1,3}(?:\.\d{1,3}){3}$", Options);
    private static readonly Regex DateShape = new(@"^\d{1,4}[./-]\d{1,2}[./-]\d{1,4}$|^\d{4}[ \t]*[-–/][ \t]*\d{4}$", Options);

    private const string Greetings = @"hi|hello|hey|hiya|howdy|dear|morning|good[ \t]+(?:morning|afternoon|evening)|thanks|thank[ \t]+you|salut|bună|buna|dragă|draga|hallo|hola|ciao|bonjour";
    private const string SignOffs = @"(?:best|kind|warm|warmest)[ \t]+regards|regards|best[ \t]+wishes|best|cheers|thanks|thank[ \t]+you|sincerely|yours[ \t]+truly|yours|love|cu[ \t]+drag|mulțumesc|multumesc|toate[ \t]+cele[ \t]+bune";
    private const string Introductions = @"my[ \t]+name[ \t]+is|my[ \t]+name's|i[ \t]+am[ \t]+called|i'm[ \t]+called|numele[ \t]+meu[ \t]+(?:este|e)|mă[ \t]+numesc|ma[ \t]+numesc|je[ \t]+m'appelle|ich[ \t]+heiße|ich[ \t]+heisse|me[ \t]+llamo|mi[ \t]+chiamo";

    private static readonly Regex[] NamePatterns =
    [
        new(@"(?<!\p{L})(?i:" + Greetings + @")(?:[ \t]*,[ \t]*|[ \t]+)" + Title + @"(?<name>" + Word + @"(?:[ \t]+" + Word + @")?)(?!\p{L})", Options),
        new(@"(?<!\p{L})(?i:" + SignOffs + @")[ \t]*[,!.]?[ \t]*\r?\n[ \t]*(?<name>" + Word + @"(?:[ \t]+" + Word + @"){0,2})[ \t]*[.!]?[ \t]*(?=\r?\n|$)", Options),
        new(@"(?m)^[ \t]*(?:--|—|–)[ \t]*(?<name>" + Word + @"(?:[ \t]+" + Word + @"){0,2})[ \t]*$", Options),
        new(@"(?<!\p{L})(?i:" + Introductions + @")[ \t]+" + Title + @"(?<name>" + Word + @"(?:[ \t]+" + Word + @"){0,2})(?!\p{L})", Options),
        new(@"(?<![\p{L}\p{N}._%+'\-])[@＠](?<name>" + Word + @"(?:[ \t]+" + Word + @")?)(?!\p{L})", Options),
        new(@"^\s*(?<name>" + Word + @"(?:[ \t]+" + Word + @"){1,2})\s*$", Options),
    ];

    /// <summary>Capitalised words that follow a greeting or stand alone without being a name:
    /// a name candidate is cut at the first of them.</summary>
    private static readonly HashSet<string> NotNames = new(StringComparer.OrdinalIgnoreCase)
    {
        "All", "Everyone", "Everybody", "Team", "Guys", "Folks", "There", "Again", "Sir", "Madam", "Both", "You",
        "Please", "Thanks", "Thank", "Hi", "Hello", "Hey", "Dear", "Best", "Regards", "Cheers", "Love", "Yours",
        "Can", "Could", "Would", "Will", "Are", "Is", "Do", "Does", "Did", "I", "I'm", "We", "Just", "Hope", "Let",
        "How", "What", "When", "Where", "Why", "Who", "Sorry", "Happy", "Good", "Great", "Sure", "Yes", "No", "Ok",
        "Okay", "So", "And", "But", "The", "This", "That", "It", "My", "Our", "Your", "See", "Talk", "Soon", "Morning",
        "Monday", "Tuesday", "Wednesday", "Thursday", "Friday", "Saturday", "Sunday",
        "January", "February", "March", "April", "May", "June", "July", "August", "September", "October",
        "November", "December",
    };

    private readonly HashSet<string> labels;

    internal EntityFinder(IEnumerable<string> labels) =>
        this.labels = labels.ToHashSet(StringComparer.Ordinal);

    /// <summary>The entities of <paramref name="text"/>, in text order.</summary>
    internal List<Entity> Find(string text)
    {
        var taken = Placeholders(text);
        int fixedCount = taken.Count;
        Claim(taken, Email, EmailPattern.Matches(text).Select(m => (m.Index, m.Index + m.Length)));
        Claim(taken, SocialSecurity, SocialSecurityPattern.Matches(text).Select(m => Span(m, "number")));
        Claim(taken, DateOfBirth, DateOfBirthPattern.Matches(text).Select(m => Span(m, "date")));
        Claim(taken, Address, AddressPattern.Matches(text).Select(m => (m.Index, m.Index + m.Length)));
        Claim(taken, Phone, PhonePattern.Matches(text).Where(m => IsPhone(m.Value)).Select(m => (m.Index, m.Index + m.Length)));
        Claim(taken, Name, NamePatterns.SelectMany(pattern => pattern.Matches(text))
            .Select(m => NameSpan(text, m.Groups["name"])).OfType<(int, int)>());
        return taken.Skip(fixedCount).OrderBy(entity => entity.Start).ToList();
    }

    /// <summary>Adds, to each field's entities, every further whole-word occurrence of a name
    /// found in any field, and of each word of it.</summary>
    internal void Spread(IReadOnlyList<string> fields, List<Entity>[] found)
    {
        if (!labels.Contains(Name))
            return;
        var names = found.SelectMany((entities, index) => entities
                .Where(entity => entity.Label == Name)
                .Select(entity => fields[index][entity.Start..entity.End]))
            .SelectMany(name => name.Split([' ', '\t'], StringSplitOptions.RemoveEmptyEntries).Where(word => word.Length > 1).Prepend(name))
            .Where(name => !NotNames.Contains(name))
            .Distinct(StringComparer.Ordinal)
            .OrderByDescending(name => name.Length)
            .ToList();
        if (names.Count == 0)
            return;
        for (var index = 0; index < fields.Count; index++)
        {
            var text = fields[index];
            var taken = Placeholders(text);
            taken.AddRange(found[index]);
            foreach (var name in names)
                for (var at = text.IndexOf(name, StringComparison.Ordinal); at >= 0; at = text.IndexOf(name, at + 1, StringComparison.Ordinal))
                {
                    var end = at + name.Length;
                    if ((at > 0 && char.IsLetterOrDigit(text[at - 1])) || (end < text.Length && char.IsLetterOrDigit(text[end])))
                        continue;
                    if (!taken.Any(entity => entity.Start < end && at < entity.End))
                    {
                        taken.Add(new Entity(at, end, Name));
                        found[index].Add(new Entity(at, end, Name));
                    }
                }
            found[index].Sort((left, right) => left.Start.CompareTo(right.Start));
        }
    }

    private void Claim(List<Entity> taken, string label, IEnumerable<(int Start, int End)> spans)
    {
        if (!labels.Contains(label))
            return;
        foreach (var (start, end) in spans)
            if (end > start && !taken.Any(entity => entity.Start < end && start < entity.End))
                taken.Add(new Entity(start, end, label));
    }

    private static List<Entity> Placeholders(string text) =>
        Placeholder.Matches(text).Select(m => new Entity(m.Index, m.Index + m.Length, "")).ToList();

    private static (int, int) Span(Match match, string group) =>
        match.Groups[group] is { Success: true } part ? (part.Index, part.Index + part.Length) : (match.Index, match.Index + match.Length);

    /// <summary>Seven to fifteen digits that are not an IPv4 address, a date or a range of years.</summary>
    private static bool IsPhone(string candidate)
    {
        var digits = candidate.Count(char.IsAsciiDigit);
        return digits is >= 7 and <= 15 && !IPv4.IsMatch(candidate) && !DateShape.IsMatch(candidate)
               && !candidate.Contains("  ", StringComparison.Ordinal);
    }

    /// <summary>The name group cut before its first word that is no name; null when nothing is left.</summary>
    private static (int, int)? NameSpan(string text, Group name)
    {
        if (!name.Success)
            return null;
        var end = name.Index;
        foreach (Match word in Regex.Matches(name.Value, @"\S+"))
        {
            if (NotNames.Contains(word.Value))
                break;
            end = name.Index + word.Index + word.Length;
        }
        return end > name.Index ? (name.Index, end) : null;
    }
}
