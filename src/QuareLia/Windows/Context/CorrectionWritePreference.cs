namespace QuareLia.Windows.Context;

/// How a plain correction is written into the field.
public enum CorrectionWritePreference
{
    Default,
    Ranged,
    SelectAllRetype,
}
