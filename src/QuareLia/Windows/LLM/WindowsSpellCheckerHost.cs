/*
 * Wraps the Windows spell-checking COM interfaces behind ISpellCheckerHost. It reports the
 * languages the installed engines support, reads the user's preferred languages from the registry,
 * and checks text for one language tag. Each factory query goes through WithFactory with a
 * fallback value, and every COM object obtained along the way is released through Release once it
 * has been read.
 */
using System.Globalization;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;

using Microsoft.Win32;

using Windows.Win32.Foundation;
using Windows.Win32.Globalization;
using Windows.Win32.System.Com;

namespace QuareLia.Windows.LLM;

/// <summary>Runs the current user's enabled Windows spell-check engines.</summary>
[SupportedOSPlatform("windows8.0")]
internal sealed partial class WindowsSpellCheckerHost : ISpellCheckerHost
{
    public IReadOnlyList<string> SupportedLanguages =>
        WithFactory(factory => Strings(factory.SupportedLanguages), []);

    public IReadOnlyList<string> UserLanguages
    {
        get
        {
            using var key = Registry.CurrentUser.OpenSubKey(@"Control Panel\International\User Profile");
            // The value is a multi-string list, so when it is missing, empty or of another type,
            // the current UI culture's name is used instead and the list is never empty.
            return key?.GetValue("Languages") is string[] { Length: > 0 } values
                ? values
                : new[] { CultureInfo.CurrentUICulture.Name };
        }
    }

    public bool IsSupported(string languageTag) => WithFactory(factory => (bool)factory.IsSupported(languageTag), false);

    public IReadOnlyList<SpellingIssue> Check(string languageTag, string text, IReadOnlyList<string> ignoredWords) =>
        WithFactory(factory =>
        {
            ISpellChecker? checker = null;
            IEnumSpellingError? errors = null;
            try
            {
                checker = factory.CreateSpellChecker(languageTag);
                foreach (string word in ignoredWords)
                {
                    checker.Ignore(word);
                }

                errors = checker.Check(text);
                var result = new List<SpellingIssue>();
                // COM enumerators return S_FALSE (nonzero) when exhausted, so any result other
                // than S_OK, or a null error, ends the loop.
                while (errors.Next(out ISpellingError? error).Value == 0 && error != null)
                {
                    try
                    {
                        // Each error is released right after its fields are copied, even if
                        // building the issue throws.
                        result.Add(new SpellingIssue((int)error.StartIndex, (int)error.Length, (SpellingAction)error.CorrectiveAction));
                    }
                    finally
                    {
                        Release(error);
                    }
                }

                return result;
            }
            finally
            {
                // Either object can still be null when CreateSpellChecker or Check threw, which
                // Release skips.
                Release(errors);
                Release(checker);
            }
        }, []);

    private static List<string> Strings(IEnumString values)
    {
        var result = new List<string>();
        try
        {
            while (true)
            {
                unsafe
                {
                    PWSTR word = default;
                    uint fetched = 0;
                    // Strings are fetched one at a time, and a failing call or zero fetched ends
                    // the enumeration.
                    if (values.Next(1, &word, &fetched).Value != 0)
                    {
                        break;
                    }

                    if (fetched == 0)
                    {
                        break;
                    }

                    result.Add(word.ToString());
                    // The caller owns the memory of the returned string.
                    Marshal.FreeCoTaskMem((nint)word.Value);
                }
            }
        }
        finally
        {
            Release(values);
        }

        return result;
    }

    private static void Release(object? value)
    {
        // Only runtime COM wrappers are released; any other object is left untouched.
        if (value != null && Marshal.IsComObject(value))
        {
            Marshal.ReleaseComObject(value);
        }
    }
}
