// Stand-in for the Unity engine's tilemap module (UnityEngine.Tilemaps): a tilemap and the renderer that draws it.
namespace UnityEngine.Tilemaps
{
    public class Tilemap : Component
    {
    }

    public class TilemapRenderer : Renderer
    {
    }
}
