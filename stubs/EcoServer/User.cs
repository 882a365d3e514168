// A plain stand-in for the game server's player type: empty, so that src/utils.cs's using of its namespace resolves.
namespace Eco.Gameplay.Players
{
    public class User
    {
    }
}
