/*
 * High, value 0, is the only member.
 */
namespace Renrilin
{
    public enum SignalStrengthEnum
    {
        High
    }
}
