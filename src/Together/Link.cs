using UnityEngine;

namespace Together;

/// <summary>
/// The grab point is bound once per grab, in the held object's own frame, rather than snapping the
/// cursor onto the object's origin, so the pull acts on the point that was clicked.
/// </summary>
internal static class Link
{
   private static GameObject held;
   private static Vector2 localPoint;

   /// <summary>Records the grab point in the object's local frame when a new object is held; the same
   /// object keeps its earlier point.</summary>
   internal static void Bind(Transform limb, Vector2 cursor)
   {
      // The same object keeps its first grab point until Clear.
      if (held != limb.gameObject)
      {
         held = limb.gameObject;
         // The cursor at bind time, in local space, so the hold point turns and moves with the
         // object.
         localPoint = limb.InverseTransformPoint(cursor);
      }
   }

   /// <summary>Where the grab point is now, carried about by the body it was bound to.</summary>
   internal static Vector2 Anchor(Transform limb)
   {
      return limb.TransformPoint(localPoint);
   }

   internal static void Clear()
   {
      // Next Bind records a fresh point, even on the same object.
      held = null;
      Beam.Hide();
   }
}

/// <summary>
/// The telekinesis ray: a thin core line and a wider, more translucent haze sorted behind it, sharing
/// the same endpoints. The inner points are jittered sideways with Perlin noise; both ends stay pinned.
/// </summary>
internal static class Beam
{
   /// <summary>
   /// Two pinned ends plus five jittered inner points.
   /// </summary>
   private const int Points = 7;

   private static LineRenderer core;
   private static LineRenderer haze;

   internal static void Show(Vector2 from, Vector2 to)
   {
      Ensure();
      core.enabled = true;
      haze.enabled = true;

      Write(core, from, to);
      Write(haze, from, to);
   }

   internal static void Hide()
   {
      if (core != null) core.enabled = false;
      if (haze != null) haze.enabled = false;
   }

   private static void Write(LineRenderer line, Vector2 from, Vector2 to)
   {
      Vector2 delta = to - from;
      float length = delta.magnitude;
      // Unit perpendicular to the beam; a near-zero length uses right, avoiding a divide by zero.
      Vector2 side = length > 0.001f ? new Vector2(-delta.y, delta.x) / length : Vector2.right;

      for (int i = 0; i < Points; i++)
      {
         float t = i / (float)(Points - 1);
         float offset = 0f;

         switch (i)
         {
            case 0:
               break;
            case Points - 1:
               break;
            default:
               // Perlin noise near 0..1, centred and scaled by 0.07, moves each inner point about
               // ±0.035 sideways; Time.time × 24 makes it flicker fast.
               offset = (Mathf.PerlinNoise(t * 4f, Time.time * 24f) - 0.5f) * 0.07f;
               break;
         }

         line.SetPosition(i, Vector2.Lerp(from, to, t) + side * offset);
      }
   }

   private static void Ensure()
   {
      // Only core is checked; haze is always created in the same call.
      if (core != null) return;

      GameObject plate = new GameObject("TelekinesisBeam");
      // Kept across scene loads, so the beam objects are built once.
      UnityEngine.Object.DontDestroyOnLoad(plate);

      // Same color for both lines; the core has alpha 0.95 and order 40, the haze alpha 0.28 and
      // order 39, which sorts it behind.
      core = Make(plate, 0.027f, new Color(0.5425f, 0.8798f, 1f, 0.95f), 40);

      GameObject back = new GameObject("TelekinesisBeamHaze");
      back.transform.SetParent(plate.transform, false);
      haze = Make(back, 0.09f, new Color(0.5425f, 0.8798f, 1f, 0.28f), 39);
   }

   private static LineRenderer Make(GameObject go, float width, Color color, int order)
   {
      LineRenderer line = go.AddComponent<LineRenderer>();
      line.useWorldSpace = true;
      line.positionCount = Points;
      line.startWidth = width;
      line.endWidth = width;
      line.numCapVertices = 0;
      line.numCornerVertices = 0;
      line.sortingOrder = order;
      line.startColor = color;
      line.endColor = color;
      line.enabled = false;

      Shader shader = Shader.Find("Sprites/Default");
      if (shader == null) shader = Shader.Find("Unlit/Color");

      // A white material leaves the line colors as set; with neither shader found the default
      // material stays.
      if (shader != null) line.material = new Material(shader) { color = Color.white };

      return line;
   }
}
