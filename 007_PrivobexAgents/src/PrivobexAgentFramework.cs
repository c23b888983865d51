/*
 * Target frameworks an agent reports; the members take the implicit values 0, 1 and 2 and are sent
 * as one byte.
 */
namespace Privobex.Agents
{
    public enum PrivobexAgentFramework
    {
        Net452,
        NetCore31,
        Net50
    }
}
