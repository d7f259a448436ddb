namespace QuareLia.Windows.LLM;

/// <summary>
/// The writing systems LanguageScripts tells apart. The byte values are stored in
/// LanguageModel.bin as each group's script, so they must not change; LanguageScripts.Dominant
/// counts by byte value and needs every value below 32.
/// </summary>
internal enum LanguageScript : byte
{
    None = 0,
    Latin = 1,
    Greek = 2,
    Cyrillic = 3,
    Armenian = 4,
    Hebrew = 5,
    Arabic = 6,
    Devanagari = 7,
    Bengali = 8,
    Gurmukhi = 9,
    Gujarati = 10,
    Tamil = 11,
    Telugu = 12,
    Kannada = 13,
    Malayalam = 14,
    Thai = 15,
    Lao = 16,
    Myanmar = 17,
    Georgian = 18,
    Hangul = 19,
    Khmer = 20,
    Han = 21,
}
