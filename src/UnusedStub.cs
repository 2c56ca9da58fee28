/*
 * Declares an empty class with no members or behavior.
 */
namespace Sysmon_console
{
    class UnusedStub
    {

    }
}
