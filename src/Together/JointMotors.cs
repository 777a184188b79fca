using System.Collections.Generic;

using UnityEngine;

namespace Together;

/// <summary>
/// While a body is held, its joint motors are switched off and any reduced gravity scale is raised to 1.
/// The motor state each joint had before is remembered so Restore can put it back.
/// </summary>
internal static class JointMotors
{
   private static readonly Dictionary<HingeJoint2D, bool> motors = new Dictionary<HingeJoint2D, bool>();

   internal static void Relax(Body body)
   {
      Limb[] limbs = body.limbs;
      if (limbs == null) return;

      for (int i = 0; i < limbs.Length; i++)
      {
         Limb limb = limbs[i];
         if (limb == null || limb.rb == null) continue;

         if (limb.rb.gravityScale < 1f) limb.rb.gravityScale = 1f;

         HingeJoint2D joint = limb.joint;
         if (joint == null) continue;

         // Only the first state seen is kept, so relaxing again does not record false as the
         // original.
         if (!motors.ContainsKey(joint)) motors.Add(joint, joint.useMotor);
         joint.useMotor = false;
      }
   }

   internal static void Restore()
   {
      foreach (KeyValuePair<HingeJoint2D, bool> pair in motors)
      {
         // Joints destroyed since being relaxed are skipped.
         if (pair.Key != null) pair.Key.useMotor = pair.Value;
      }
      motors.Clear();
   }
}
