/// <summary>
/// Ushort ids for server messages, numbered one through seven in order.
/// </summary>
public enum ServerToClientId : ushort
{
    sync = 1,
    playerSpawned,
    playerMovement,
    playerStatus,
    explosion,
    processedInput,
    tracerRequest,
}
