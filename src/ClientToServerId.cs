/// <summary>
/// Ushort ids for client messages; name is 1, input 2.
/// </summary>
public enum ClientToServerId : ushort
{
    name = 1,
    input
}
