namespace QuareLia.Windows;

/// The rephrase modes; each is sent as its lower-case name (<c>rephraseMode</c>).
public enum RephraseMode
{
    Improve,
    Shorten,
    Friendly,
    Formal,
    Custom,
}
