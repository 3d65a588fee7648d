// Stand-in for the upper host's FundamentalLib.DLog (channel log): prints to standard output.
namespace FundamentalLib
{
    public static class DLog
    {
        public static void Log(string message, string channel) => Foundation.Chronicle.Toast(message, channel);
    }
}
