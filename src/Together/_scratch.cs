namespace Together {
public static class DebugVisuals {}
public static class GravityBagOnBreak_NotLocalPatch {}
public static class RoadToHarmony {}
public static class NetDataWriterExtensions {}
}
