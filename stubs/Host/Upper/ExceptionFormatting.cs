// Stand-in for the upper host's FundamentalLib.Utilities exception formatting extension.
namespace FundamentalLib.Utilities
{
    public static class ExceptionFormatting
    {
        public static string FormatEx(this Exception e) => e?.ToString() ?? "";
    }
}
