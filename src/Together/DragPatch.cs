/*
 * Before each FixedUpdate on Con, a server with telekinesis on sorts the held object into a remote
 * player's body, a fixture held in place, or a loose rigidbody. It binds the grab point through
 * Link and turns the distance to the cursor into a DragMath spring force: bodies take it on every
 * limb, spiders and other loose objects on their rigidbody. HeldVictim, set only through SetHeld,
 * is read by other patches.
 */
using HarmonyLib;
using UnityEngine;

namespace Together;

/// <summary>
/// Hosts telekinesis by crediting the drag to the body itself rather than forcing its position:
/// limbs get a spring force, so ragdoll joints fight creatures, gravity and collisions instead
/// of clipping through. Physics drags are server-only; the server's body Sync streams the result to clients.
/// </summary>
[HarmonyPatch(typeof(Con), "FixedUpdate")]
internal static class DragPatch
{
   private const float AccelPerMeter = 48f;
   private const float MaxLead = 15f;
   private const float SettleAccel = 8f;
   private const float SwingShare = 0.45f;

   /// <summary>
   /// Whoever the telekinesis drag holds, or null when it holds nothing.
   /// </summary>
   internal static Body HeldVictim;

   private static bool Prefix()
   {
      Loose.Tick();

      // When telekinesis is off or this is not the server, any creature hold and held body are
      // dropped, which restores joint motors, and returning true lets the game's own FixedUpdate
      // run.
      if (!Con._DEV_TELEKINESIS || !Multiplayer.IsNetworkActiveAndIsServer())
      {
         CreatureHold.Release();
         SetHeld(null);
         return true;
      }

      GameObject go = Con._DEV_TELEKINESIS_OBJECT;
      if (go == null || !Con.CanCheat())
      {
         CreatureHold.Release();
         SetHeld(null);
         return true;
      }

      Vector2 cursor = CasualtiesTogetherUtils.Util.GetCursorWorldPos();
      Con.lastworldcursorpos = cursor;

      Body body = null;
      Limb limb = null;
      Transform held;
      Rigidbody2D loose = null;
      bool anchored = false;

      // A remote body stops piggybacking and climbing, is ragdolled and has its move input zeroed
      // before forces go onto its limbs.
      if (Grab.TryRemote(go, out NetBody remote) && remote.body != null)
      {
         body = remote.body;
         if (remote.IsPiggybacking()) remote.StopPiggyback(false);
         if (body.currentClimbable != null) body.StopClimbing();
         if (body.standing) body.Ragdoll();
         body.shock = 100f;
         body.moveDir = Vector2.zero;

         limb = Grab.HeldLimb(go, body);
         if (limb == null || limb.rb == null) { SetHeld(null); return false; }
         held = limb.transform;
         loose = limb.rb; // the push reads its mass and motion, which live on the limb
      }
      else if (Grab.TryAnchor(go, out held))
      {
         anchored = true;
      }
      else if (!Grab.TryPull(go, out loose))
      {
         SetHeld(null); return false;
      }
      else held = loose.transform;

      if (!anchored)
      {
         loose.simulated = true;
         if (loose.bodyType != RigidbodyType2D.Dynamic)
            loose.bodyType = RigidbodyType2D.Dynamic;
         loose.WakeUp();
      }

      CreatureHold.Sync(anchored ? null : Grab.Creature(loose));
      if (!anchored && loose != null && CreatureHold.Held == null)
         Loose.Arm(loose.gameObject, loose);
      SetHeld(body);
      Link.Bind(held, cursor);
      Vector2 holdPoint = Link.Anchor(held);

      // Distance is measured from the bound grab point for a fixture and from the rigidbody's
      // position otherwise. Within 0.05 the direction is zero, so only the damping in PullAccel
      // acts, and a fixture gets no force at all, only its grab point bound.
      Vector2 toCursor = cursor - (anchored ? holdPoint : loose.position);
      float dist = toCursor.magnitude;
      Vector2 dir = dist > 0.05f ? toCursor / dist : Vector2.zero;

      // Example: host mass 10 and held mass 5 give scale 2, and a cursor 20 away is capped at the
      // 15 lead, so the pull is 15 × 48 × 2 = 1440 toward it.
      float hostMass = DragMath.BodyMass(Grab.Host());
      SpiderHandler spider = CreatureHold.Held;
      bool moving = loose != null && loose.velocity.sqrMagnitude > 0.04f;
      if (!anchored && (dir.sqrMagnitude > 0f || moving) && spider != null)
      {
         Vector2 accel = DragMath.PullAccel(dir, dist, loose.mass, hostMass,
            loose.velocity, AccelPerMeter, MaxLead, SettleAccel);

         loose.AddForce(accel * loose.mass);
         loose.angularVelocity *= 0.96f;
         if (spider.stunTime < 0.35f) spider.stunTime = 0.35f;
         return false;
      }

      if (!anchored && (dir.sqrMagnitude > 0f || moving))
      {
         float liftMass = body != null ? DragMath.BodyMass(body) : loose.mass;
         if (liftMass < 0.2f) liftMass = 0.2f;
         if (liftMass > 70f) liftMass = 70f;

         Vector2 accel = DragMath.PullAccel(dir, dist, liftMass, hostMass,
            loose.velocity, AccelPerMeter, MaxLead, SettleAccel);

         // With the held limb as lead, part of the pull swings the body into the hold. A loose
         // object takes the force at its grab point, so an off-center grab also turns it.
         if (body != null) DragMath.PushBody(body, accel, SwingShare, limb);
         else
         {
            loose.AddForceAtPosition(accel * loose.mass, holdPoint);
            loose.angularVelocity *= 0.96f;
         }
         return false;
      }

      return false;
   }

   /// <summary>
   /// Crush sync runs on every call. The same victim is relaxed again each step, while a new one
   /// first restores the previous body's motors.
   /// </summary>
   private static void SetHeld(Body victim)
   {
      PlayerCrush.Sync(victim);
      if (HeldVictim == victim)
      {
         if (victim != null) JointMotors.Relax(victim);
         return;
      }

      JointMotors.Restore();
      HeldVictim = victim;
      if (victim != null) JointMotors.Relax(victim);
   }
}
