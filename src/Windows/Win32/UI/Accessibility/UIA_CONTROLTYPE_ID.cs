namespace Windows.Win32.UI.Accessibility;

internal enum UIA_CONTROLTYPE_ID
{
    UIA_EditControlTypeId = 50004,
    UIA_ListItemControlTypeId = 50007,
    UIA_ListControlTypeId = 50008,
    UIA_GroupControlTypeId = 50026,
    UIA_DocumentControlTypeId = 50030,
    UIA_WindowControlTypeId = 50032,
}
