// Stand-in for the game's own classes (Assembly-CSharp): the high-powered drill pod that ends the layer with cargo.
using System.Runtime.CompilerServices;
using UnityEngine;

public class CargoDrillPod : MonoBehaviour
{
    public BuildingEntity bld;
    /// <summary>The pod can leave: a body carries cargo.</summary>
    public bool didReady;
    public bool started;

    [MethodImpl(MethodImplOptions.NoInlining)]
    void Update()
    {
        if (bld == null) bld = GetComponent<BuildingEntity>();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnUse()
    {
        Body body = PlayerCamera.main != null ? PlayerCamera.main.body : null;
        if (!didReady)
        {
            if (body != null && body.talker != null) body.talker.Talk(Locale.GetCharacter("endpodexamine"));
            return;
        }
        if (started || WorldGeneration.world == null) return;
        started = true;
        WorldGeneration.world.StartCoroutine(WorldGeneration.world.RegenerateWorld(false));
    }
}
