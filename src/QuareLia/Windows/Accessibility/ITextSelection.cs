namespace QuareLia.Windows.Accessibility;

/// <summary>
/// Selects text in the live field, counted in the field's text as the caller last read it, and
/// reads the selection and the field back.
/// </summary>
internal interface ITextSelection
{
    bool Select(int start, int length, string fieldText);

    string SelectedText();

    string FieldText();
}
