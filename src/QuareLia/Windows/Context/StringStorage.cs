namespace QuareLia.Windows.Context;

/// How a host stores the string a suggestion is matched against.
internal enum StringStorage
{
    Bridged,
    Native,
    Utf8,
}
