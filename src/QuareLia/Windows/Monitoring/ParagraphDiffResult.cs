using System.Collections.Generic;

namespace QuareLia.Windows.Monitoring;

// The corrections and trailing ghost text mapped from a paragraph rewrite.
internal readonly record struct ParagraphDiffResult(IReadOnlyList<WritingIssue> Corrections, string Ghost);
