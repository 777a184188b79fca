using CasualtiesTogetherUtils;
using UnityEngine;

namespace Together;

/// <summary>
/// Telekinesis reads the clicked object and decides what it took hold of: a remote player's body,
/// a fixed building held in place, or a loose object (a building, machine or spider) pulled by its
/// rigidbody.
/// </summary>
internal static class Grab
{
   internal const float MedcrateMass = 70f;

   /// <summary>A creature this heavy or heavier is not taken as a held creature.</summary>
   private const float ElderMass = 100f;

   /// <summary>Mass given per unit of footprint area when weighing a building.</summary>
   private const float DensityPerArea = 4.375f;

   /// <summary>
   /// Resolves the body under the clicked object and its network body; true only when that body is
   /// not the local one.
   /// </summary>
   internal static bool TryRemote(GameObject go, out NetBody nb)
   {
      nb = null;
      if (go == null) return false;

      // Lookup order: a Body on the object, then the body of a clicked Limb, then a Body on a
      // parent.
      Body body = go.GetComponent<Body>();
      if (body == null)
      {
         Limb limbComponent = go.GetComponent<Limb>();
         if (limbComponent != null) body = limbComponent.body;
      }
      if (body == null) body = go.GetComponentInParent<Body>();
      if (body == null) return false;
      // A body without a network body is not a remote player.
      if (!body.TryGetNetBody(out nb) || nb == null) return false;

      // The local player's own body is never reported as remote.
      return !nb.IsBodyLocal();
   }

   /// <summary>
   /// The limb a body is held and dragged by: the clicked limb, or the upper torso when no limb was hit.
   /// </summary>
   internal static Limb HeldLimb(GameObject go, Body body)
   {
      Limb limb = go.GetComponent<Limb>();
      if (limb == null) limb = go.GetComponentInParent<Limb>();
      // GetUpperTorso may still give null; the caller checks.
      if (limb == null) limb = body.GetUpperTorso();
      return limb;
   }

   /// <summary>
   /// The local player's body, or null without a camera.
   /// </summary>
   internal static Body Host()
   {
      PlayerCamera c = PlayerCamera.main;
      if (c == null) return null;
      return c.body;
   }

   /// <summary>
   /// A fixture anchored to the world is held in place rather than being pulled.
   /// </summary>
   internal static bool TryAnchor(GameObject go, out Transform held)
   {
      held = null;
      BuildingEntity entity = go.GetComponent<BuildingEntity>();
      if (entity == null) entity = go.GetComponentInParent<BuildingEntity>();
      // Only the ids listed in IsFixture are held in place; any other building falls through to
      // the pull.
      if (entity != null && IsFixture(entity.id))
      {
         held = entity.transform;
         return true;
      }
      return false;
   }

   /// <summary>
   /// The spider on or above a rigidbody lighter than ElderMass. Null for everything else, which
   /// falls through to the loose drag.
   /// </summary>
   internal static SpiderHandler Creature(Rigidbody2D rb)
   {
      if (rb == null) return null;
      // The limit is inclusive: a mass of exactly 100 is not taken as a creature.
      if (rb.mass >= ElderMass) return null;

      SpiderHandler spider = rb.GetComponent<SpiderHandler>();
      if (spider == null) spider = rb.GetComponentInParent<SpiderHandler>();
      return spider;
   }

   private static bool IsFixture(string id)
   {
      return id == "geyser" || id == "dropcapsule" || id == "drillpod" || id == "drillpodbroken" ||
             id == "reinforceddoor" || id == "shuttledoor";
   }

   /// <summary>
   /// Finds the rigidbody to pull, walking up to the building root when there is one. A building
   /// without a rigidbody is given one; that body and a changed layer or optimize flag are lent, so
   /// they can be removed and restored. A building is weighed by its footprint, moved off a layer that
   /// ignores the ground, and kept out of body optimization while held.
   /// </summary>
   internal static bool TryPull(GameObject go, out Rigidbody2D rb)
   {
      BuildingEntity entity = go.GetComponent<BuildingEntity>();
      if (entity == null) entity = go.GetComponentInParent<BuildingEntity>();
      // From here the building root stands for the object, so the rigidbody, layer and scale are
      // read from it.
      if (entity != null) go = entity.gameObject;

      rb = go.GetComponent<Rigidbody2D>();
      if (rb == null) rb = go.GetComponentInParent<Rigidbody2D>();

      bool fullyAdopted = false;
      // Captured before any change below, so Lend gets the original layer and optimize flag.
      int restoreLayer = go.layer;
      bool restoreIgnore = entity != null && entity.ignoreBodyOptimize;

      if (rb == null)
      {
         rb = go.AddComponent<Rigidbody2D>();
         rb.gravityScale = 1f;
         // A starting mass of 8; WeighBuilding may only raise it.
         rb.mass = 8f;
         rb.collisionDetectionMode = CollisionDetectionMode2D.Continuous;
         fullyAdopted = true;
      }

      if (entity != null)
         WeighBuilding(go, rb);

      int groundLayer = LayerMask.NameToLayer("Ground");
      // NameToLayer gives -1 when no "Ground" layer exists, and the layer is left alone; otherwise
      // an object that ignores the ground is moved to layer 0.
      if (groundLayer >= 0 && Physics2D.GetIgnoreLayerCollision(go.layer, groundLayer))
         go.layer = 0;

      if (entity != null)
         entity.ignoreBodyOptimize = true;

      // A changed layer or optimize flag is lent to be restored; only a rigidbody added here is
      // destroyed then, an existing one stays on the object.
      if (fullyAdopted || go.layer != restoreLayer || (entity != null && !restoreIgnore))
         Loose.Lend(go, rb, restoreLayer, entity, restoreIgnore, fullyAdopted);

      Loose.Listen(go);
      return rb != null;
   }

   /// <summary>
   /// Raises a building's mass to what its footprint describes, never lowering it. The largest solid
   /// collider, or the sprite if that is larger, stands in for the footprint, measured in world scale.
   /// </summary>
   private static void WeighBuilding(GameObject go, Rigidbody2D rb)
   {
      Vector3 scale = go.transform.lossyScale;
      // Absolute scale keeps a mirrored object from giving a negative area.
      float sx = Mathf.Abs(scale.x);
      float sy = Mathf.Abs(scale.y);

      float footprint = 0f;
      Collider2D[] colliders = go.GetComponents<Collider2D>();
      for (int i = 0; i < colliders.Length; i++)
      {
         Collider2D col = colliders[i];
         if (col == null || col.isTrigger) continue;

         float area = 0f;
         BoxCollider2D box = col as BoxCollider2D;
         CircleCollider2D circle = col as CircleCollider2D;
         CapsuleCollider2D capsule = col as CapsuleCollider2D;

         // A 2 by 1 box at scale 1 gives area 2, so mass 2 × 4.375 = 8.75, above the default 8.
         if (box != null) area = Mathf.Abs(box.size.x * sx * box.size.y * sy);
         else if (circle != null) area = circle.radius * circle.radius * Mathf.PI * sx * sy;
         else if (capsule != null) area = Mathf.Abs(capsule.size.x * sx * capsule.size.y * sy);
         else
         {
            // Bounds are already in world space, so no scale is applied here.
            Vector3 b = col.bounds.size;
            area = Mathf.Abs(b.x * b.y);
         }

         if (area > footprint) footprint = area;
      }

      {
         SpriteRenderer sprite = go.GetComponent<SpriteRenderer>();
         if (sprite != null && sprite.sprite != null)
         {
            // Sprite bounds are local, so they are scaled by lossyScale, signs included; the Abs
            // below removes the sign.
            Vector3 b = Vector3.Scale(sprite.sprite.bounds.size, scale);
            float area = Mathf.Abs(b.x * b.y);
            if (area > footprint) footprint = area;
         }
      }

      {
         float ideal = footprint * DensityPerArea;
         // Mass is only raised, never lowered.
         if (ideal > rb.mass) rb.mass = ideal;
      }
   }
}
