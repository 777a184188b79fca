namespace Together {
public static class ItemSync { public class ItemsContainerInfo {} }
public static class NetObjectRegistry {}
public static class DebugVisuals {}
public static class GravityBagOnBreak_NotLocalPatch {}
public static class RoadToHarmony {}
public static class NetDataWriterExtensions {}
public enum CraftReason : byte {}
public class SaveableAttribute : System.Attribute {}
}
namespace DraraVan { public class ItemLock : UnityEngine.MonoBehaviour {} }
