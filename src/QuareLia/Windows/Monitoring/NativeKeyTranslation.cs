namespace QuareLia.Windows.Monitoring;

/// <summary>What an observed keystroke produces under its thread's keyboard layout.</summary>
internal enum NativeKeyTranslation
{
    Unknown,
    NonText,
    DeadKey,
    CommittedCharacter,
}
