using System.Runtime.InteropServices;
using Windows.Win32.Foundation;
using Windows.Win32.System.Com;

namespace Windows.Win32.UI.Accessibility;

/// <summary>
/// The slots of UIAutomationClient.h in order, up to ReservedMixedAttributeValue. Event handler and
/// proxy factory interfaces, which nothing here passes, are declared as plain IUnknown objects.
/// </summary>
[Guid("30CBE57D-D9D0-452A-AB13-7AC5AC4825EE")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
[ComImport]
internal interface IUIAutomation
{
    BOOL CompareElements(IUIAutomationElement el1, IUIAutomationElement el2);

    unsafe BOOL CompareRuntimeIds(SAFEARRAY* runtimeId1, SAFEARRAY* runtimeId2);

    IUIAutomationElement GetRootElement();

    IUIAutomationElement ElementFromHandle(HWND hwnd);

    IUIAutomationElement ElementFromPoint(global::System.Drawing.Point pt);

    IUIAutomationElement GetFocusedElement();

    IUIAutomationElement GetRootElementBuildCache(IUIAutomationCacheRequest cacheRequest);

    IUIAutomationElement ElementFromHandleBuildCache(HWND hwnd, IUIAutomationCacheRequest cacheRequest);

    IUIAutomationElement ElementFromPointBuildCache(global::System.Drawing.Point pt, IUIAutomationCacheRequest cacheRequest);

    IUIAutomationElement GetFocusedElementBuildCache(IUIAutomationCacheRequest cacheRequest);

    IUIAutomationTreeWalker CreateTreeWalker(IUIAutomationCondition pCondition);

    IUIAutomationTreeWalker ControlViewWalker { get; }

    IUIAutomationTreeWalker ContentViewWalker { get; }

    IUIAutomationTreeWalker RawViewWalker { get; }

    IUIAutomationCondition RawViewCondition { get; }

    IUIAutomationCondition ControlViewCondition { get; }

    IUIAutomationCondition ContentViewCondition { get; }

    IUIAutomationCacheRequest CreateCacheRequest();

    IUIAutomationCondition CreateTrueCondition();

    IUIAutomationCondition CreateFalseCondition();

    IUIAutomationCondition CreatePropertyCondition(UIA_PROPERTY_ID propertyId, [MarshalAs(UnmanagedType.Struct)] object value);

    /// <param name="flags">A PropertyConditionFlags value.</param>
    IUIAutomationCondition CreatePropertyConditionEx(UIA_PROPERTY_ID propertyId, [MarshalAs(UnmanagedType.Struct)] object value, int flags);

    IUIAutomationCondition CreateAndCondition(IUIAutomationCondition condition1, IUIAutomationCondition condition2);

    unsafe IUIAutomationCondition CreateAndConditionFromArray(SAFEARRAY* conditions);

    IUIAutomationCondition CreateAndConditionFromNativeArray([MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 1)] IUIAutomationCondition[] conditions, int conditionCount);

    IUIAutomationCondition CreateOrCondition(IUIAutomationCondition condition1, IUIAutomationCondition condition2);

    unsafe IUIAutomationCondition CreateOrConditionFromArray(SAFEARRAY* conditions);

    IUIAutomationCondition CreateOrConditionFromNativeArray([MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 1)] IUIAutomationCondition[] conditions, int conditionCount);

    IUIAutomationCondition CreateNotCondition(IUIAutomationCondition condition);

    void AddAutomationEventHandler(int eventId, IUIAutomationElement element, TreeScope scope, IUIAutomationCacheRequest cacheRequest, [MarshalAs(UnmanagedType.IUnknown)] object handler);

    void RemoveAutomationEventHandler(int eventId, IUIAutomationElement element, [MarshalAs(UnmanagedType.IUnknown)] object handler);

    unsafe void AddPropertyChangedEventHandlerNativeArray(IUIAutomationElement element, TreeScope scope, IUIAutomationCacheRequest cacheRequest, [MarshalAs(UnmanagedType.IUnknown)] object handler, UIA_PROPERTY_ID* propertyArray, int propertyCount);

    unsafe void AddPropertyChangedEventHandler(IUIAutomationElement element, TreeScope scope, IUIAutomationCacheRequest cacheRequest, [MarshalAs(UnmanagedType.IUnknown)] object handler, SAFEARRAY* propertyArray);

    void RemovePropertyChangedEventHandler(IUIAutomationElement element, [MarshalAs(UnmanagedType.IUnknown)] object handler);

    void AddStructureChangedEventHandler(IUIAutomationElement element, TreeScope scope, IUIAutomationCacheRequest cacheRequest, [MarshalAs(UnmanagedType.IUnknown)] object handler);

    void RemoveStructureChangedEventHandler(IUIAutomationElement element, [MarshalAs(UnmanagedType.IUnknown)] object handler);

    void AddFocusChangedEventHandler(IUIAutomationCacheRequest cacheRequest, [MarshalAs(UnmanagedType.IUnknown)] object handler);

    void RemoveFocusChangedEventHandler([MarshalAs(UnmanagedType.IUnknown)] object handler);

    void RemoveAllEventHandlers();

    unsafe SAFEARRAY* IntNativeArrayToSafeArray(int* array, int arrayCount);

    unsafe int IntSafeArrayToNativeArray(SAFEARRAY* intArray, int** array);

    [return: MarshalAs(UnmanagedType.Struct)]
    object RectToVariant(RECT rc);

    RECT VariantToRect([MarshalAs(UnmanagedType.Struct)] object var);

    unsafe int SafeArrayToRectNativeArray(SAFEARRAY* rects, RECT** rectArray);

    [return: MarshalAs(UnmanagedType.IUnknown)]
    object CreateProxyFactoryEntry([MarshalAs(UnmanagedType.IUnknown)] object factory);

    object ProxyFactoryMapping { [return: MarshalAs(UnmanagedType.IUnknown)] get; }

    BSTR GetPropertyProgrammaticName(UIA_PROPERTY_ID property);

    BSTR GetPatternProgrammaticName(UIA_PATTERN_ID pattern);

    unsafe void PollForPotentialSupportedPatterns(IUIAutomationElement pElement, SAFEARRAY** patternIds, SAFEARRAY** patternNames);

    unsafe void PollForPotentialSupportedProperties(IUIAutomationElement pElement, SAFEARRAY** propertyIds, SAFEARRAY** propertyNames);

    BOOL CheckNotSupported([MarshalAs(UnmanagedType.Struct)] object value);

    object ReservedNotSupportedValue { [return: MarshalAs(UnmanagedType.IUnknown)] get; }

    object ReservedMixedAttributeValue { [return: MarshalAs(UnmanagedType.IUnknown)] get; }
}
