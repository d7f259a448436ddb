namespace QuareLia.Windows.LLM;

/// The checker's suggested action for a flagged range, in the values of the Windows
/// CORRECTIVE_ACTION enumeration it is cast from.
internal enum SpellingAction
{
    None = 0,
    GetSuggestions = 1,
    Change = 2,
    Delete = 3,
}
