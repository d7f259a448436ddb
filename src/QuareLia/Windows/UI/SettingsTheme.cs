/*
 * Builds a WPF resource dictionary of solid-colour brushes for either a light or a dark theme from
 * one shared table. Each row pairs a resource key with a packed ARGB colour for each theme. Create
 * walks the table, picks one column according to its flag, converts the value with Argb, freezes
 * the brush and stores it under the row's key. Each call returns a new dictionary, so switching
 * themes means calling Create again with the other flag.
 */
using System.Windows;
using System.Windows.Media;

namespace QuareLia.Windows.UI;

/// <summary>
/// Holds no mutable state; the brush table is read-only and Create builds fresh brushes on every
/// call.
/// </summary>
internal static class SettingsTheme
{
    // Every brand + settings-panel brush, each with its light and dark colour. Keeping
    // one table means the light and dark dictionaries cannot drift apart.
    internal static readonly (string Key, uint Light, uint Dark)[] Brushes =
    {
        ("BrandWindowBrush", 0xFFFBFBF9, 0xFF1D1E1A), ("BrandInkBrush", 0xFF1C1D17, 0xFFEDEDE6),
        ("BrandBodyBrush", 0xFF5C5E51, 0xFFBDBEB0), ("BrandMutedBrush", 0xFF8A8B7D, 0xFF9A9B8D),
        ("BrandCaptionBrush", 0xFF9A9B8F, 0xFF86877B), ("BrandVersionTextBrush", 0xFF6E6F62, 0xFF9A9B8D),
        ("BrandOliveBrush", 0xFF5F7D00, 0xFF9DBF2E), ("BrandEyebrowBrush", 0xFF8A9A52, 0xFFA7B86A),
        ("BrandTileBrush", 0xFFF1F4E4, 0xFF2C311F), ("BrandBorderBrush", 0xFFE5E6E6, 0xFF3A3B35),
        ("BrandDangerBrush", 0xFFDD1E1E, 0xFFFF6157), ("BrandDangerFillBrush", 0xFFDD1E1E, 0xFFD23B30),
        ("BrandPrimaryDarkBrush", 0xFF0B0B0C, 0xFFEDEDE6), ("BrandOnPrimaryBrush", 0xFFFFFFFF, 0xFF141511),
        ("BrandOnPrimaryHoverBrush", 0x14FFFFFF, 0x14000000), ("BrandOnPrimaryPressBrush", 0x16FFFFFF, 0x16000000),
        ("BrandOnPrimaryPressOnlyBrush", 0x29FFFFFF, 0x29000000), ("BrandSurfaceBrush", 0xFFFFFFFF, 0xFF272822),
        ("BrandControlBorderBrush", 0x29000000, 0x24FFFFFF), ("BrandButtonHoverBrush", 0x0D000000, 0x0DFFFFFF),
        ("BrandButtonPressBrush", 0x0D000000, 0x0DFFFFFF), ("BrandButtonPressOnlyBrush", 0x1A000000, 0x1AFFFFFF),
        ("BrandGrantedTextBrush", 0xFF5F8F00, 0xFFA5CF2A), ("BrandWarnBrush", 0xFFE0653A, 0xFFE0653A),
        ("BrandWarnTextBrush", 0xFFA06A4A, 0xFFE09A72), ("BrandFooterBarBrush", 0xFFFAFAF7, 0xFF1A1B17),
        ("BrandFooterDisabledBrush", 0xFFECECE8, 0xFF33342E), ("BrandFooterDisabledTextBrush", 0xFFB6B6AC, 0xFF6E6F66),
        ("BrandTrackBrush", 0xFFE7E7E1, 0xFF33342E), ("BrandGrantedBrush", 0xFF90BF00, 0xFF90BF00),
        ("BrandFailureBrush", 0xFFC0392B, 0xFFF0705F), ("BrandFailureTileBrush", 0xFFFBECEB, 0xFF3A2522),
        ("BrandFailureTileStrokeBrush", 0x38C0392B, 0x38F0705F), ("BrandStepIdleBrush", 0xFFD8D9D0, 0xFF45463F),
        ("BrandStepBadgeBrush", 0xFFDDEDA6, 0xFF3D4A18), ("BrandTileStrokeBrush", 0x405F7D00, 0x409DBF2E),
        ("BrandHairlineBrush", 0x14000000, 0x14FFFFFF), ("BrandPictureStrokeBrush", 0x1A000000, 0x1AFFFFFF),
        ("BrandWindowStrokeBrush", 0x12000000, 0x12FFFFFF), ("BrandCaretBrush", 0xFF9EC70A, 0xFF9EC70A),
        ("BrandOnOliveBrush", 0xFFFFFFFF, 0xFF1D1E1A), ("BrandCheckStrokeBrush", 0x33000000, 0x33FFFFFF),
        ("BrandCheckHoverStrokeBrush", 0x4D000000, 0x4DFFFFFF), ("BrandWindowButtonHoverBrush", 0x141C1D17, 0x14EDEDE6),
        ("BrandWindowButtonPressBrush", 0x241C1D17, 0x24EDEDE6), ("BrandSecondaryHoverBrush", 0x0B000000, 0x0BFFFFFF),
        ("BrandSecondaryPressBrush", 0x0C000000, 0x0CFFFFFF), ("BrandSecondaryPressOnlyBrush", 0x17000000, 0x17FFFFFF),
        ("BrandSecondaryStrokeBrush", 0x21000000, 0x21FFFFFF), ("BrandFooterHoverBrush", 0xFF252526, 0xFFD6D6D0),
        ("SettingsCardBrush", 0xFEFFFFFF, 0xFE272822), ("SettingsWindowStrokeBrush", 0x241C1D17, 0x24FFFFFF),
        ("SettingsHairlineBrush", 0x141C1D17, 0x14FFFFFF), ("SettingsTabLineBrush", 0x121C1D17, 0x12FFFFFF),
        ("SettingsTitleHoverBrush", 0x0B000000, 0x0FFFFFFF), ("SettingsTitlePressBrush", 0x15000000, 0x1AFFFFFF),
        ("SettingsTabHoverBrush", 0x0B1C1D17, 0x0BEDEDE6), ("SettingsTabTextBrush", 0xFF6E6F62, 0xFF9A9B8D),
        ("SettingsTabSelectedStrokeBrush", 0x475F7D00, 0x479DBF2E), ("SettingsCheckOffStrokeBrush", 0x401C1D17, 0x40FFFFFF),
        ("SettingsCheckTickBrush", 0xFFFFFFFF, 0xFF1D1E1A), ("SettingsFieldHoverBorderBrush", 0x47000000, 0x40FFFFFF),
        ("SettingsScrollThumbBrush", 0x38000000, 0x40FFFFFF), ("SettingsScrollThumbHoverBrush", 0x5C000000, 0x66FFFFFF),
        ("SettingsMenuBrush", 0xFFFFFFFF, 0xFF2A2B25), ("SettingsMenuBorderBrush", 0x26000000, 0x2EFFFFFF),
        ("SettingsAvatarStrokeBrush", 0x405F7D00, 0x409DBF2E), ("SettingsBadgeFillBrush", 0x0F1C1D17, 0x0FEDEDE6),
        ("SettingsNoticeFillBrush", 0x12E0653A, 0x12E0653A), ("SettingsNoticeStrokeBrush", 0x3DE0653A, 0x3DE0653A),
        ("SettingsRowLineBrush", 0x121C1D17, 0x14FFFFFF), ("SettingsDashedStrokeBrush", 0x331C1D17, 0x38FFFFFF),
        ("SettingsChevronBrush", 0xFF6E6F62, 0xFF9A9B8D), ("SettingsPopoverBorderBrush", 0x1F000000, 0x2EFFFFFF),
        ("SettingsMenuRowHoverBrush", 0x0D1C1D17, 0x17FFFFFF), ("SettingsPlaceholderBrush", 0xFF757575, 0xFF8F8F86),
        ("SettingsShortcutLineBrush", 0x111C1D17, 0x11EDEDE6), ("SettingsCardStrokeBrush", 0x1A000000, 0x1AFFFFFF),
        ("SettingsKeyTintBrush", 0xA6F1F4E4, 0xA62C311F), ("SettingsKeyOutlineBrush", 0x8C5F7D00, 0x8C9DBF2E),
        ("SettingsKeycapStrokeBrush", 0x261C1D17, 0x26EDEDE6), ("SettingsKeycapShadowBrush", 0x171C1D17, 0x17EDEDE6),
        ("SettingsMenuDotsBrush", 0xFF323232, 0xFFD4D4D3), ("SettingsDimBrush", 0x47000000, 0x47000000),
        ("BrandScrollThumbBrush", 0x3D1C1D17, 0x3DEDEDE6), ("BrandScrollThumbHoverBrush", 0x661C1D17, 0x66EDEDE6),
        ("BrandScrollThumbDragBrush", 0x801C1D17, 0x80EDEDE6), ("BrandMenuBrush", 0xF7FAFAF8, 0xF73A3B36),
        ("BrandMenuBorderBrush", 0x1F000000, 0xB8000000), ("BrandMenuTextBrush", 0xE6000000, 0xD9FFFFFF),
        ("BrandMenuDisabledTextBrush", 0x40000000, 0x40FFFFFF), ("BrandMenuHeaderBrush", 0x59000000, 0x40FFFFFF),
        ("BrandMenuSeparatorBrush", 0x1A000000, 0x24FFFFFF), ("BrandMenuHighlightBrush", 0xFF007AFF, 0xFF0A84FF),
        ("BrandMenuHighlightTextBrush", 0xFFFFFFFF, 0xFFFFFFFF), ("BrandToolTipBrush", 0xFFEAE8E7, 0xFF2A2A2A),
        ("BrandToolTipTextBrush", 0xFF565555, 0xE6FFFFFF), ("BrandToolTipBorderBrush", 0x22000000, 0x00000000),
    };

    /// <summary>
    /// Returns one frozen SolidColorBrush per table row, keyed by the row's key; an empty table
    /// would yield an empty dictionary.
    /// </summary>
    internal static ResourceDictionary Create(bool dark)
    {
        var resources = new ResourceDictionary();
        // The third tuple element is named darkValue so it does not collide with the dark
        // parameter that chooses the column.
        foreach (var (key, light, darkValue) in Brushes)
        {
            // Only the chosen column is converted; the other colour in the row is ignored for this
            // dictionary.
            var brush = new SolidColorBrush(Argb(dark ? darkValue : light));
            // Freezing makes the brush unmodifiable, so a style that tries to change it throws
            // rather than altering a colour shared by every element using this key, and WPF can
            // skip change tracking for it.
            brush.Freeze();
            // The indexer setter replaces an existing entry instead of throwing, so a key repeated
            // in the table would silently keep only its last row.
            resources[key] = brush;
        }
        // The dictionary is not attached to any element or application resources here; the caller
        // decides where it is merged.
        return resources;
    }

    /// <summary>
    /// Unpacks a value laid out as 0xAARRGGBB, with alpha in the top byte. Each shift moves one
    /// channel into the low 8 bits and the byte cast drops everything above it. For example,
    /// 0x80FF0000 shifted right by 24 gives alpha 0x80 (128). Shifted by 16 it gives 0x80FF, which
    /// the cast cuts to red 0xFF. Shifted by 8 and unshifted, the value cuts to green 0x00 and blue
    /// 0x00, giving half-transparent red.
    /// </summary>
    internal static Color Argb(uint value)
        => Color.FromArgb((byte)(value >> 24), (byte)(value >> 16), (byte)(value >> 8), (byte)value);
}
