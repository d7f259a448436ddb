/*
 * Holds a fixed list of 56 English language names in alphabetical order, as display text, with no
 * logic of its own.
 */
namespace QuareLia.Windows.Memory;

internal static class MemoryCardData
{
    /// <summary>
    /// Readonly fixes only the array reference, so code that reads this can still replace entries
    /// in place; one name, Norwegian Bokmål, holds a space and a non-ASCII letter.
    /// </summary>
    internal static readonly string[] Languages =
    {
        "Amharic",      "Arabic",      "Armenian",     "Bangla",
        "Bulgarian",    "Burmese",     "Catalan",      "Cherokee",
        "Chinese",      "Croatian",    "Czech",        "Danish",
        "Dutch",        "English",     "Finnish",      "French",
        "Georgian",     "German",      "Greek",        "Gujarati",
        "Hebrew",       "Hindi",       "Hungarian",    "Icelandic",
        "Indonesian",   "Italian",     "Japanese",     "Kannada",
        "Kazakh",       "Khmer",       "Korean",       "Lao",
        "Malay",        "Malayalam",   "Marathi",      "Mongolian",
        "Norwegian Bokmål", "Odia",    "Persian",      "Polish",
        "Portuguese",   "Punjabi",     "Romanian",     "Russian",
        "Sinhala",      "Slovak",      "Spanish",      "Swedish",
        "Tamil",        "Telugu",      "Thai",         "Tibetan",
        "Turkish",      "Ukrainian",   "Urdu",         "Vietnamese"
    };
}
