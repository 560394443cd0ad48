// Stand-in of Unity's UnityEngine.SceneManagement for running the game's scripts outside Unity: there are no scenes.
namespace UnityEngine.SceneManagement
{
    public static class SceneManager
    {
    }
}
