using QuareLia.Windows.Accessibility;

namespace QuareLia.Windows.Monitoring;

/// One fix: the word as written, its replacement, the kind of fix and where it sits.
public sealed record WritingIssue(string Word, string Replacement, string Kind, TextRange? Range);
