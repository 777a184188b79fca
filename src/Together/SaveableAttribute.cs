using System;

namespace Together
{
    /// <summary>Marks a component whose state is kept in the multiplayer save across server restarts.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class SaveableAttribute : Attribute
    {
    }
}
