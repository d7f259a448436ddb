/*
 * Holds two distinct, fixed pointer-sized constants shared as static readonly fields.
 */
namespace QuareLia.Windows.Monitoring;

internal static class InjectedInput
{
    internal static readonly nuint Marker = (nuint)0x424C_494E_4B57_5254;

    internal static readonly nuint Replayed = (nuint)0x424C_494E_4B52_4550;
}
