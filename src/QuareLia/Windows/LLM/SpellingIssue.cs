namespace QuareLia.Windows.LLM;

/// A flagged range in the checked text and the checker's suggested action.
internal readonly record struct SpellingIssue(int Start, int Length, SpellingAction Action);
