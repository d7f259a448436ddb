namespace QuareLia.Windows.LLM;

/// Whether outgoing text is masked before it leaves the machine.
internal enum PrivacyMode
{
    Disabled,
    Required,
}
