// Stand-in for the game's own classes (Assembly-CSharp): something a chunk simulates while it is loaded.
public interface ISimEntity
{
}
