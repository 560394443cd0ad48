// Stand-in of the game's server: placeholder for its social part, filled by its owner.
namespace ShowdownServer
{
    public sealed partial class GameServer
    {
        private void MapSocial()
        {
        }
    }
}
