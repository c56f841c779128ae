/*
 * Names client session stages, from disconnected through login and character select to in-world.
 */
namespace Cross_platform.Net.Client;

public enum ClientPhase
{
    Disconnected,
    Connecting,
    Login,
    CharacterSelect,
    Entering,
    InWorld
}
