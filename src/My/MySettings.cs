/*
 * Holds an empty settings class with no members.
 */
namespace EposServer.My
{
    internal sealed class MySettings
    {
    }
}
