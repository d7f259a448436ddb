namespace Windows.Win32.UI.Accessibility;

internal enum UIA_TEXTATTRIBUTE_ID
{
    UIA_BackgroundColorAttributeId = 40001,
    UIA_FontNameAttributeId = 40005,
    UIA_FontSizeAttributeId = 40006,
    UIA_FontWeightAttributeId = 40007,
    UIA_ForegroundColorAttributeId = 40008,
    UIA_IsHiddenAttributeId = 40013,
    UIA_IsItalicAttributeId = 40014,
    UIA_IsReadOnlyAttributeId = 40015,
    UIA_StrikethroughStyleAttributeId = 40026,
    UIA_UnderlineStyleAttributeId = 40030,
}
