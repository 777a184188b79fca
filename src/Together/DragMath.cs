using UnityEngine;

namespace Together;

/// <summary>
/// A telekinesis pull is a spring. The lead toward the cursor is capped, and a velocity matching term
/// bleeds off speed, so a held object settles on the cursor instead of overshooting it.
/// </summary>
internal static class DragMath
{
   /// <summary>
   /// The spring's acceleration toward the cursor, scaled by the holder's weight over the held mass
   /// (clamped to 0.2..70) and damped against the current velocity.
   /// </summary>
   internal static Vector2 PullAccel(Vector2 dir, float dist, float mass, float weight,
      Vector2 velocity, float accelPerMeter, float maxLead, float settleAccel)
   {
      // With weight 60, mass 30 and dist 20, lead is capped at 15 and scale is 2, giving 15 × 48 ×
      // 2 = 1440 toward the cursor.
      float liftMass = mass < 0.2f ? 0.2f : mass;
      if (liftMass > 70f) liftMass = 70f;

      float lead = dist > maxLead ? maxLead : dist;
      float scale = weight / liftMass;

      Vector2 accel = dir * (lead * accelPerMeter * scale);
      float speed = velocity.magnitude;
      // Below 0.05 there is no damping, which avoids dividing by a near-zero speed.
      if (speed < 0.05f) return accel;

      // The damping has magnitude settleAccel × scale whatever the speed: 8 × 2 = 16 against the
      // motion.
      return accel - velocity * (settleAccel * scale / speed);
   }

   internal static float BodyMass(Body body)
   {
      if (body == null || body.limbs == null) return 1f;

      float mass = 0f;
      foreach (Limb limb in body.limbs)
      {
         if (limb != null && limb.rb != null) mass += limb.rb.mass;
      }

      // A total of 0.2 or less, or no limbs, counts as 1.
      return mass > 0.2f ? mass : 1f;
   }

   /// <summary>
   /// Puts the pull on a body through every simulated limb at once, each by its own mass. With a lead
   /// limb and a strong enough pull, a share of it is added to the lead and taken from the rest of the
   /// body in proportion to the lead's mass, so the body swings into the hold. Both masses are summed
   /// before any force is written.
   /// </summary>
   internal static void PushBody(Body body, Vector2 accel, float swingShare, Limb lead = null)
   {
      Limb[] limbs = body.limbs;

      float leadMass = 0f;
      float restMass = 0f;
      bool split = lead != null && lead.rb != null && lead.rb.simulated && accel.sqrMagnitude > 1f;
      if (split)
      {
         leadMass = lead.rb.mass;
         for (int i = 0; i < limbs.Length; i++)
         {
            Limb limb = limbs[i];
            if (limb == null || limb == lead || limb.rb == null || !limb.rb.simulated) continue;
            restMass += limb.rb.mass;
         }
         // Either mass near zero cancels the split, keeping leadMass / restMass finite.
         if (leadMass < 0.01f || restMass < 0.01f) split = false;
      }

      Vector2 swing = split ? accel * swingShare : Vector2.zero;
      float weight = split ? leadMass / restMass : 0f;

      for (int i = 0; i < limbs.Length; i++)
      {
         Limb limb = limbs[i];
         if (limb == null || limb.rb == null || !limb.rb.simulated) continue;

         Vector2 pull = accel;
         // Lead gets swing × leadMass, the rest together −swing × leadMass, so the swing adds no
         // net force to the body.
         if (split) pull += limb == lead ? swing : -swing * weight;

         // Force scales with each limb's mass, so every limb gets the same acceleration.
         limb.rb.AddForce(pull * limb.rb.mass, ForceMode2D.Force);
      }
   }
}
