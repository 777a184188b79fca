/*
 * Mirrors one character body, player or NPC, between the host and the clients through sync
 * variables. On the server, Update calls WriteBodyData for bodies whose NetBody reports IsLocal.
 * That writes position, velocity, facing, posture, piggyback target and, unless piggybacking,
 * fifteen limb poses. On clients, VisualUpdate calls ApplyDataToBody for bodies not controlled
 * locally, which turns those values back into body state. The body wrapper lives in nb and is
 * built lazily by CreateCharacter whenever it is null, so most entry points call it first and skip
 * their work when it fails. While a remote body is ragdolled with sync group 3 enabled, its
 * rigidbodies are made kinematic and posed from the limb values; ReleaseRemoteLimbs makes them
 * dynamic again before every forced stand in ApplyDataToBody.
 */
using System;
using System.Linq;
using LiteEntitySystem;
using LiteNetLib.Utils;
using UnityEngine;
using CasualtiesTogetherUtils;
using Util_LimbExtensions = CasualtiesTogetherUtils.Util_LimbExtensions;
using Util_BodyExtensions = CasualtiesTogetherUtils.Util_BodyExtensions;
using Util = CasualtiesTogetherUtils.Util;





namespace Together;


/// <summary>
/// UpdateOnClient makes the entity system run Update on clients as well; Update itself only writes
/// when IsServer, and client work happens in VisualUpdate.
/// </summary>
[LiteEntitySystem.EntityFlags(LiteEntitySystem.EntityFlags.UpdateOnClient)]
public class SyncBody : PredictableEntityLogic
{
    private static float _RAGDOLL_DIST_MARGIN = 1f / 400f;
    /// <summary>
    /// Scale passed to QuantizeFloatToShort when each limb's angular velocity is packed into its
    /// short sync var in WriteRagdollData.
    /// </summary>
    private static float _RAGDOLL_ANGVEL_QUANTIZE = 100f;


    /// <summary>
    /// Game-side body this entity drives or reads. It stays null until CreateCharacter succeeds,
    /// and OnCharacterSelectedChanged can reset it to null while replacing a remote body.
    /// </summary>
    public NetBody nb;

    /// <summary>
    /// Rolled back with every rollback and lag compensated. ApplyDataToBody uses InterpolatedValue
    /// for standing bodies but the raw Value for ragdolled and out-of-chunk bodies.
    /// </summary>
    [SyncVarFlags(SyncFlags.AlwaysRollback | SyncFlags.LagCompensated | SyncFlags.Interpolated)]
    internal SyncVar<Vector2> _position;
    /// <summary>
    /// A change fires OnVelocityUpdate through the binding in RegisterRPC; climbing in
    /// ApplyDataToBody also reads its y component.
    /// </summary>
    private SyncVar<Vector2_4byte_200> _velocity;
    /// <summary>
    /// Written only when the server body is IsBodyLocal, so for other bodies it keeps its previous
    /// value.
    /// </summary>
    private SyncVar<SByteScalarVec2> _moveDir;
    [SyncVarFlags(SyncFlags.LagCompensated | SyncFlags.Interpolated)]
    private SyncVar<Vector2> _targetLookPos;
    private SyncVar<bool> _isRight;
    private SyncVar<bool> _crouching;
    /// <summary>
    /// Carries only whether handSlot is nonzero; clients map it back to slot 1 or 0, so any slot
    /// above 1 arrives as 1.
    /// </summary>
    private SyncVar<bool> _offHand;
    internal SyncVar<bool> _standing; // because we have our own ragdoll
    /// <summary>
    /// Clients check this flag before looking at _piggyback, because _piggyback is written only
    /// while piggybacking and keeps its old id afterwards.
    /// </summary>
    internal SyncVar<bool> _isPiggyback;
    private SyncVar<knetid> _piggyback;
    /// <summary>
    /// Read through CharacterSpawn.ClampChar everywhere in this class; a change fires
    /// OnCharacterSelectedChanged.
    /// </summary>
    public SyncVar<byte> characterSelected;


    /// <summary>
    /// The three counters are restored on every rollback; nothing in this class changes them.
    /// </summary>
    [SyncVarFlags(SyncFlags.AlwaysRollback)]
    public SyncVar<int> drng_attackCounter;
    [SyncVarFlags(SyncFlags.AlwaysRollback)]
    public SyncVar<int> drng_useCounter;
    [SyncVarFlags(SyncFlags.AlwaysRollback)]
    public SyncVar<int> drng_damageCounter;

    /// <summary>
    /// A change is pushed into nb.SetUnchipped by OnUnchippedChange.
    /// </summary>
    public SyncVar<bool> Unchipped;

    /// <summary>
    /// Copies limbs by fixed index 0 through 14, so the body must have at least fifteen limbs. For
    /// each limb, rotation becomes a FloatAngle, velocity is narrowed into the Vector2_4byte_200
    /// sync type, and angular velocity is quantized to a short. There is no per-limb null,
    /// dismembered or distance check here, unlike the read side.
    /// </summary>
    internal void WriteRagdollData()
    {
        RagdollProbe.MarkWrite(nb?.body);

        Limb limb;

        // Each block repeats the same four writes for the next index. A new limb needs four new
        // sync fields plus matching lines here and in ReadRagdollData.
        limb = nb.body.limbs[0];
        this._ragdoll_limb0_pos.Value = limb.GetPosition();
        this._ragdoll_limb0_rot.Value = (FloatAngle)(limb.rb.rotation);
        this._ragdoll_limb0_vel.Value = limb.rb.velocity;
        this._ragdoll_limb0_angvel.Value = limb.rb.angularVelocity.QuantizeFloatToShort(_RAGDOLL_ANGVEL_QUANTIZE);

        limb = nb.body.limbs[1];
        this._ragdoll_limb1_pos.Value = limb.GetPosition();
        this._ragdoll_limb1_rot.Value = (FloatAngle)(limb.rb.rotation);
        this._ragdoll_limb1_vel.Value = limb.rb.velocity;
        this._ragdoll_limb1_angvel.Value = limb.rb.angularVelocity.QuantizeFloatToShort(_RAGDOLL_ANGVEL_QUANTIZE);

        limb = nb.body.limbs[2];
        this._ragdoll_limb2_pos.Value = limb.GetPosition();
        this._ragdoll_limb2_rot.Value = (FloatAngle)(limb.rb.rotation);
        this._ragdoll_limb2_vel.Value = limb.rb.velocity;
        this._ragdoll_limb2_angvel.Value = limb.rb.angularVelocity.QuantizeFloatToShort(_RAGDOLL_ANGVEL_QUANTIZE);

        limb = nb.body.limbs[3];
        this._ragdoll_limb3_pos.Value = limb.GetPosition();
        this._ragdoll_limb3_rot.Value = (FloatAngle)(limb.rb.rotation);
        this._ragdoll_limb3_vel.Value = limb.rb.velocity;
        this._ragdoll_limb3_angvel.Value = limb.rb.angularVelocity.QuantizeFloatToShort(_RAGDOLL_ANGVEL_QUANTIZE);

        limb = nb.body.limbs[4];
        this._ragdoll_limb4_pos.Value = limb.GetPosition();
        this._ragdoll_limb4_rot.Value = (FloatAngle)(limb.rb.rotation);
        this._ragdoll_limb4_vel.Value = limb.rb.velocity;
        this._ragdoll_limb4_angvel.Value = limb.rb.angularVelocity.QuantizeFloatToShort(_RAGDOLL_ANGVEL_QUANTIZE);

        limb = nb.body.limbs[5];
        this._ragdoll_limb5_pos.Value = limb.GetPosition();
        this._ragdoll_limb5_rot.Value = (FloatAngle)(limb.rb.rotation);
        this._ragdoll_limb5_vel.Value = limb.rb.velocity;
        this._ragdoll_limb5_angvel.Value = limb.rb.angularVelocity.QuantizeFloatToShort(_RAGDOLL_ANGVEL_QUANTIZE);

        limb = nb.body.limbs[6];
        this._ragdoll_limb6_pos.Value = limb.GetPosition();
        this._ragdoll_limb6_rot.Value = (FloatAngle)(limb.rb.rotation);
        this._ragdoll_limb6_vel.Value = limb.rb.velocity;
        this._ragdoll_limb6_angvel.Value = limb.rb.angularVelocity.QuantizeFloatToShort(_RAGDOLL_ANGVEL_QUANTIZE);

        limb = nb.body.limbs[7];
        this._ragdoll_limb7_pos.Value = limb.GetPosition();
        this._ragdoll_limb7_rot.Value = (FloatAngle)(limb.rb.rotation);
        this._ragdoll_limb7_vel.Value = limb.rb.velocity;
        this._ragdoll_limb7_angvel.Value = limb.rb.angularVelocity.QuantizeFloatToShort(_RAGDOLL_ANGVEL_QUANTIZE);

        limb = nb.body.limbs[8];
        this._ragdoll_limb8_pos.Value = limb.GetPosition();
        this._ragdoll_limb8_rot.Value = (FloatAngle)(limb.rb.rotation);
        this._ragdoll_limb8_vel.Value = limb.rb.velocity;
        this._ragdoll_limb8_angvel.Value = limb.rb.angularVelocity.QuantizeFloatToShort(_RAGDOLL_ANGVEL_QUANTIZE);

        limb = nb.body.limbs[9];
        this._ragdoll_limb9_pos.Value = limb.GetPosition();
        this._ragdoll_limb9_rot.Value = (FloatAngle)(limb.rb.rotation);
        this._ragdoll_limb9_vel.Value = limb.rb.velocity;
        this._ragdoll_limb9_angvel.Value = limb.rb.angularVelocity.QuantizeFloatToShort(_RAGDOLL_ANGVEL_QUANTIZE);

        limb = nb.body.limbs[10];
        this._ragdoll_limb10_pos.Value = limb.GetPosition();
        this._ragdoll_limb10_rot.Value = (FloatAngle)(limb.rb.rotation);
        this._ragdoll_limb10_vel.Value = limb.rb.velocity;
        this._ragdoll_limb10_angvel.Value = limb.rb.angularVelocity.QuantizeFloatToShort(_RAGDOLL_ANGVEL_QUANTIZE);

        limb = nb.body.limbs[11];
        this._ragdoll_limb11_pos.Value = limb.GetPosition();
        this._ragdoll_limb11_rot.Value = (FloatAngle)(limb.rb.rotation);
        this._ragdoll_limb11_vel.Value = limb.rb.velocity;
        this._ragdoll_limb11_angvel.Value = limb.rb.angularVelocity.QuantizeFloatToShort(_RAGDOLL_ANGVEL_QUANTIZE);

        limb = nb.body.limbs[12];
        this._ragdoll_limb12_pos.Value = limb.GetPosition();
        this._ragdoll_limb12_rot.Value = (FloatAngle)(limb.rb.rotation);
        this._ragdoll_limb12_vel.Value = limb.rb.velocity;
        this._ragdoll_limb12_angvel.Value = limb.rb.angularVelocity.QuantizeFloatToShort(_RAGDOLL_ANGVEL_QUANTIZE);

        limb = nb.body.limbs[13];
        this._ragdoll_limb13_pos.Value = limb.GetPosition();
        this._ragdoll_limb13_rot.Value = (FloatAngle)(limb.rb.rotation);
        this._ragdoll_limb13_vel.Value = limb.rb.velocity;
        this._ragdoll_limb13_angvel.Value = limb.rb.angularVelocity.QuantizeFloatToShort(_RAGDOLL_ANGVEL_QUANTIZE);

        limb = nb.body.limbs[14];
        this._ragdoll_limb14_pos.Value = limb.GetPosition();
        this._ragdoll_limb14_rot.Value = (FloatAngle)(limb.rb.rotation);
        this._ragdoll_limb14_vel.Value = limb.rb.velocity;
        this._ragdoll_limb14_angvel.Value = limb.rb.angularVelocity.QuantizeFloatToShort(_RAGDOLL_ANGVEL_QUANTIZE);

    }

    /// <summary>
    /// All sixty limb fields, four for each of fifteen limbs, share SyncGroup3, so they can be
    /// switched on or off per client as one unit. ApplyDataToBody reads them only while
    /// IsSyncGroupEnabled reports that group.
    /// </summary>
    [SyncVarFlags(SyncFlags.SyncGroup3 | SyncFlags.Interpolated)]
    private SyncVar<Vector2_4byte_512> _ragdoll_limb0_pos;
    [SyncVarFlags(SyncFlags.SyncGroup3 | SyncFlags.Interpolated)]
    private SyncVar<FloatAngle> _ragdoll_limb0_rot;
    [SyncVarFlags(SyncFlags.SyncGroup3 | SyncFlags.Interpolated)]
    private SyncVar<Vector2_4byte_200> _ragdoll_limb0_vel;
    [SyncVarFlags(SyncFlags.SyncGroup3 | SyncFlags.Interpolated)]
    private SyncVar<short> _ragdoll_limb0_angvel;

    [SyncVarFlags(SyncFlags.SyncGroup3 | SyncFlags.Interpolated)]
    private SyncVar<Vector2_4byte_512> _ragdoll_limb1_pos;
    [SyncVarFlags(SyncFlags.SyncGroup3 | SyncFlags.Interpolated)]
    private SyncVar<FloatAngle> _ragdoll_limb1_rot;
    [SyncVarFlags(SyncFlags.SyncGroup3 | SyncFlags.Interpolated)]
    private SyncVar<Vector2_4byte_200> _ragdoll_limb1_vel;
    [SyncVarFlags(SyncFlags.SyncGroup3 | SyncFlags.Interpolated)]
    private SyncVar<short> _ragdoll_limb1_angvel;

    [SyncVarFlags(SyncFlags.SyncGroup3 | SyncFlags.Interpolated)]
    private SyncVar<Vector2_4byte_512> _ragdoll_limb2_pos;
    [SyncVarFlags(SyncFlags.SyncGroup3 | SyncFlags.Interpolated)]
    private SyncVar<FloatAngle> _ragdoll_limb2_rot;
    [SyncVarFlags(SyncFlags.SyncGroup3 | SyncFlags.Interpolated)]
    private SyncVar<Vector2_4byte_200> _ragdoll_limb2_vel;
    [SyncVarFlags(SyncFlags.SyncGroup3 | SyncFlags.Interpolated)]
    private SyncVar<short> _ragdoll_limb2_angvel;

    [SyncVarFlags(SyncFlags.SyncGroup3 | SyncFlags.Interpolated)]
    private SyncVar<Vector2_4byte_512> _ragdoll_limb3_pos;
    [SyncVarFlags(SyncFlags.SyncGroup3 | SyncFlags.Interpolated)]
    private SyncVar<FloatAngle> _ragdoll_limb3_rot;
    [SyncVarFlags(SyncFlags.SyncGroup3 | SyncFlags.Interpolated)]
    private SyncVar<Vector2_4byte_200> _ragdoll_limb3_vel;
    [SyncVarFlags(SyncFlags.SyncGroup3 | SyncFlags.Interpolated)]
    private SyncVar<short> _ragdoll_limb3_angvel;

    [SyncVarFlags(SyncFlags.SyncGroup3 | SyncFlags.Interpolated)]
    private SyncVar<Vector2_4byte_512> _ragdoll_limb4_pos;
    [SyncVarFlags(SyncFlags.SyncGroup3 | SyncFlags.Interpolated)]
    private SyncVar<FloatAngle> _ragdoll_limb4_rot;
    [SyncVarFlags(SyncFlags.SyncGroup3 | SyncFlags.Interpolated)]
    private SyncVar<Vector2_4byte_200> _ragdoll_limb4_vel;
    [SyncVarFlags(SyncFlags.SyncGroup3 | SyncFlags.Interpolated)]
    private SyncVar<short> _ragdoll_limb4_angvel;

    [SyncVarFlags(SyncFlags.SyncGroup3 | SyncFlags.Interpolated)]
    private SyncVar<Vector2_4byte_512> _ragdoll_limb5_pos;
    [SyncVarFlags(SyncFlags.SyncGroup3 | SyncFlags.Interpolated)]
    private SyncVar<FloatAngle> _ragdoll_limb5_rot;
    [SyncVarFlags(SyncFlags.SyncGroup3 | SyncFlags.Interpolated)]
    private SyncVar<Vector2_4byte_200> _ragdoll_limb5_vel;
    [SyncVarFlags(SyncFlags.SyncGroup3 | SyncFlags.Interpolated)]
    private SyncVar<short> _ragdoll_limb5_angvel;

    [SyncVarFlags(SyncFlags.SyncGroup3 | SyncFlags.Interpolated)]
    private SyncVar<Vector2_4byte_512> _ragdoll_limb6_pos;
    [SyncVarFlags(SyncFlags.SyncGroup3 | SyncFlags.Interpolated)]
    private SyncVar<FloatAngle> _ragdoll_limb6_rot;
    [SyncVarFlags(SyncFlags.SyncGroup3 | SyncFlags.Interpolated)]
    private SyncVar<Vector2_4byte_200> _ragdoll_limb6_vel;
    [SyncVarFlags(SyncFlags.SyncGroup3 | SyncFlags.Interpolated)]
    private SyncVar<short> _ragdoll_limb6_angvel;

    [SyncVarFlags(SyncFlags.SyncGroup3 | SyncFlags.Interpolated)]
    private SyncVar<Vector2_4byte_512> _ragdoll_limb7_pos;
    [SyncVarFlags(SyncFlags.SyncGroup3 | SyncFlags.Interpolated)]
    private SyncVar<FloatAngle> _ragdoll_limb7_rot;
    [SyncVarFlags(SyncFlags.SyncGroup3 | SyncFlags.Interpolated)]
    private SyncVar<Vector2_4byte_200> _ragdoll_limb7_vel;
    [SyncVarFlags(SyncFlags.SyncGroup3 | SyncFlags.Interpolated)]
    private SyncVar<short> _ragdoll_limb7_angvel;

    [SyncVarFlags(SyncFlags.SyncGroup3 | SyncFlags.Interpolated)]
    private SyncVar<Vector2_4byte_512> _ragdoll_limb8_pos;
    [SyncVarFlags(SyncFlags.SyncGroup3 | SyncFlags.Interpolated)]
    private SyncVar<FloatAngle> _ragdoll_limb8_rot;
    [SyncVarFlags(SyncFlags.SyncGroup3 | SyncFlags.Interpolated)]
    private SyncVar<Vector2_4byte_200> _ragdoll_limb8_vel;
    [SyncVarFlags(SyncFlags.SyncGroup3 | SyncFlags.Interpolated)]
    private SyncVar<short> _ragdoll_limb8_angvel;

    [SyncVarFlags(SyncFlags.SyncGroup3 | SyncFlags.Interpolated)]
    private SyncVar<Vector2_4byte_512> _ragdoll_limb9_pos;
    [SyncVarFlags(SyncFlags.SyncGroup3 | SyncFlags.Interpolated)]
    private SyncVar<FloatAngle> _ragdoll_limb9_rot;
    [SyncVarFlags(SyncFlags.SyncGroup3 | SyncFlags.Interpolated)]
    private SyncVar<Vector2_4byte_200> _ragdoll_limb9_vel;
    [SyncVarFlags(SyncFlags.SyncGroup3 | SyncFlags.Interpolated)]
    private SyncVar<short> _ragdoll_limb9_angvel;

    [SyncVarFlags(SyncFlags.SyncGroup3 | SyncFlags.Interpolated)]
    private SyncVar<Vector2_4byte_512> _ragdoll_limb10_pos;
    [SyncVarFlags(SyncFlags.SyncGroup3 | SyncFlags.Interpolated)]
    private SyncVar<FloatAngle> _ragdoll_limb10_rot;
    [SyncVarFlags(SyncFlags.SyncGroup3 | SyncFlags.Interpolated)]
    private SyncVar<Vector2_4byte_200> _ragdoll_limb10_vel;
    [SyncVarFlags(SyncFlags.SyncGroup3 | SyncFlags.Interpolated)]
    private SyncVar<short> _ragdoll_limb10_angvel;

    [SyncVarFlags(SyncFlags.SyncGroup3 | SyncFlags.Interpolated)]
    private SyncVar<Vector2_4byte_512> _ragdoll_limb11_pos;
    [SyncVarFlags(SyncFlags.SyncGroup3 | SyncFlags.Interpolated)]
    private SyncVar<FloatAngle> _ragdoll_limb11_rot;
    [SyncVarFlags(SyncFlags.SyncGroup3 | SyncFlags.Interpolated)]
    private SyncVar<Vector2_4byte_200> _ragdoll_limb11_vel;
    [SyncVarFlags(SyncFlags.SyncGroup3 | SyncFlags.Interpolated)]
    private SyncVar<short> _ragdoll_limb11_angvel;

    [SyncVarFlags(SyncFlags.SyncGroup3 | SyncFlags.Interpolated)]
    private SyncVar<Vector2_4byte_512> _ragdoll_limb12_pos;
    [SyncVarFlags(SyncFlags.SyncGroup3 | SyncFlags.Interpolated)]
    private SyncVar<FloatAngle> _ragdoll_limb12_rot;
    [SyncVarFlags(SyncFlags.SyncGroup3 | SyncFlags.Interpolated)]
    private SyncVar<Vector2_4byte_200> _ragdoll_limb12_vel;
    [SyncVarFlags(SyncFlags.SyncGroup3 | SyncFlags.Interpolated)]
    private SyncVar<short> _ragdoll_limb12_angvel;

    [SyncVarFlags(SyncFlags.SyncGroup3 | SyncFlags.Interpolated)]
    private SyncVar<Vector2_4byte_512> _ragdoll_limb13_pos;
    [SyncVarFlags(SyncFlags.SyncGroup3 | SyncFlags.Interpolated)]
    private SyncVar<FloatAngle> _ragdoll_limb13_rot;
    [SyncVarFlags(SyncFlags.SyncGroup3 | SyncFlags.Interpolated)]
    private SyncVar<Vector2_4byte_200> _ragdoll_limb13_vel;
    [SyncVarFlags(SyncFlags.SyncGroup3 | SyncFlags.Interpolated)]
    private SyncVar<short> _ragdoll_limb13_angvel;

    [SyncVarFlags(SyncFlags.SyncGroup3 | SyncFlags.Interpolated)]
    private SyncVar<Vector2_4byte_512> _ragdoll_limb14_pos;
    [SyncVarFlags(SyncFlags.SyncGroup3 | SyncFlags.Interpolated)]
    private SyncVar<FloatAngle> _ragdoll_limb14_rot;
    [SyncVarFlags(SyncFlags.SyncGroup3 | SyncFlags.Interpolated)]
    private SyncVar<Vector2_4byte_200> _ragdoll_limb14_vel;
    [SyncVarFlags(SyncFlags.SyncGroup3 | SyncFlags.Interpolated)]
    private SyncVar<short> _ragdoll_limb14_angvel;
    /// <summary>
    /// Recomputed on every ApplyDataToBody. It is true only on a client with group 3 enabled whose
    /// body is ragdolled and not piggybacking, and it also decides whether the animators run.
    /// </summary>
    internal bool readingRagdollData;

    /// <summary>
    /// Poses one limb rigidbody from its synced position and rotation. It leaves alone limbs that
    /// are null, dismembered or lack a rigidbody. Every path returns true, so ReadRagdollData goes
    /// on to all fifteen limbs.
    /// </summary>
    private bool _RagdollReadIndividualLimb(Limb limb, ref SyncVar<Vector2_4byte_512> syncpos, ref SyncVar<FloatAngle> syncrot, ref SyncVar<Vector2_4byte_200> syncvel, ref SyncVar<short> syncangvel)
    {
        if (limb == null) return true;
        if (limb.dismembered) return true;
        if (limb.rb == null) return true;
        var limbPos = (Vector2)syncpos.Value;
        var bodyPos = (Vector2)nb.body.transform.position;
        // 400 is the squared radius of 20 units. A limb synced at (25, 0) while the body transform
        // sits at the origin gives 625 > 400, so that limb keeps its local pose.
        if ((limbPos - bodyPos).sqrMagnitude > 400f) {
            return true;
        }
        // Drive the limb RB as kinematic, NOT dynamic-with-zero-velocity.
        // Kinematic with direct pos+rot set has no integration step and no
        // per-tick wake — what we read from the syncvar is what the limb is at.
        // Restore dynamic state later via ReleaseRemoteLimbs() before the
        // ragdoll transitions back to standing.
        Rigidbody2D rb = limb.rb;
        // Interpolation is switched off so the drawn transform matches the pose set below instead
        // of being smoothed from the previous physics step.
        if (rb.interpolation != RigidbodyInterpolation2D.None)
            rb.interpolation = RigidbodyInterpolation2D.None;
        // Velocities are zeroed only on the switch from dynamic to kinematic; on later frames the
        // limb is already kinematic and only its pose is set.
        if (!rb.isKinematic) {
            rb.velocity = Vector2.zero;
            rb.angularVelocity = 0f;
            rb.isKinematic = true;
        }
        rb.position = limbPos;
        rb.rotation = (float)syncrot.Value;
        return true;
    }

    // Counterpart to the kinematic-limb driving in _RagdollReadIndividualLimb.
    // Called before the body is forced back to standing so it returns to a
    // dynamic rigidbody that the local ragdoll solver can take over.
    private static void ReleaseRemoteLimbs(Body body)
    {
        // Only isKinematic is flipped back. Interpolation stays at None, and velocities stay at
        // the zero set when the limbs were made kinematic.
        if (body == null || body.limbs == null) return;
        foreach (var limb in body.limbs) {
            if (limb == null) continue;
            var rb = limb.rb;
            if (rb == null) continue;
            if (rb.isKinematic) rb.isKinematic = false;
        }
        // The root rigidbody is released too, because ApplyDataToBody makes it kinematic whenever
        // it reads ragdoll data.
        var bodyRb = body.rb;
        if (bodyRb != null && bodyRb.isKinematic) bodyRb.isKinematic = false;
    }

    /// <summary>
    /// Indexes limbs 0 through 14 directly, so like WriteRagdollData it needs at least fifteen
    /// entries in nb.body.limbs.
    /// </summary>
    internal void ReadRagdollData()
    {
        RagdollProbe.MarkPaste(nb?.body);

        if (!this._RagdollReadIndividualLimb(nb.body.limbs[0], ref _ragdoll_limb0_pos, ref _ragdoll_limb0_rot, ref _ragdoll_limb0_vel, ref _ragdoll_limb0_angvel)) return;
        if (!this._RagdollReadIndividualLimb(nb.body.limbs[1], ref _ragdoll_limb1_pos, ref _ragdoll_limb1_rot, ref _ragdoll_limb1_vel, ref _ragdoll_limb1_angvel)) return;
        if (!this._RagdollReadIndividualLimb(nb.body.limbs[2], ref _ragdoll_limb2_pos, ref _ragdoll_limb2_rot, ref _ragdoll_limb2_vel, ref _ragdoll_limb2_angvel)) return;
        if (!this._RagdollReadIndividualLimb(nb.body.limbs[3], ref _ragdoll_limb3_pos, ref _ragdoll_limb3_rot, ref _ragdoll_limb3_vel, ref _ragdoll_limb3_angvel)) return;
        if (!this._RagdollReadIndividualLimb(nb.body.limbs[4], ref _ragdoll_limb4_pos, ref _ragdoll_limb4_rot, ref _ragdoll_limb4_vel, ref _ragdoll_limb4_angvel)) return;
        if (!this._RagdollReadIndividualLimb(nb.body.limbs[5], ref _ragdoll_limb5_pos, ref _ragdoll_limb5_rot, ref _ragdoll_limb5_vel, ref _ragdoll_limb5_angvel)) return;
        if (!this._RagdollReadIndividualLimb(nb.body.limbs[6], ref _ragdoll_limb6_pos, ref _ragdoll_limb6_rot, ref _ragdoll_limb6_vel, ref _ragdoll_limb6_angvel)) return;
        if (!this._RagdollReadIndividualLimb(nb.body.limbs[7], ref _ragdoll_limb7_pos, ref _ragdoll_limb7_rot, ref _ragdoll_limb7_vel, ref _ragdoll_limb7_angvel)) return;
        if (!this._RagdollReadIndividualLimb(nb.body.limbs[8], ref _ragdoll_limb8_pos, ref _ragdoll_limb8_rot, ref _ragdoll_limb8_vel, ref _ragdoll_limb8_angvel)) return;
        if (!this._RagdollReadIndividualLimb(nb.body.limbs[9], ref _ragdoll_limb9_pos, ref _ragdoll_limb9_rot, ref _ragdoll_limb9_vel, ref _ragdoll_limb9_angvel)) return;
        if (!this._RagdollReadIndividualLimb(nb.body.limbs[10], ref _ragdoll_limb10_pos, ref _ragdoll_limb10_rot, ref _ragdoll_limb10_vel, ref _ragdoll_limb10_angvel)) return;
        if (!this._RagdollReadIndividualLimb(nb.body.limbs[11], ref _ragdoll_limb11_pos, ref _ragdoll_limb11_rot, ref _ragdoll_limb11_vel, ref _ragdoll_limb11_angvel)) return;
        if (!this._RagdollReadIndividualLimb(nb.body.limbs[12], ref _ragdoll_limb12_pos, ref _ragdoll_limb12_rot, ref _ragdoll_limb12_vel, ref _ragdoll_limb12_angvel)) return;
        if (!this._RagdollReadIndividualLimb(nb.body.limbs[13], ref _ragdoll_limb13_pos, ref _ragdoll_limb13_rot, ref _ragdoll_limb13_vel, ref _ragdoll_limb13_angvel)) return;
        if (!this._RagdollReadIndividualLimb(nb.body.limbs[14], ref _ragdoll_limb14_pos, ref _ragdoll_limb14_rot, ref _ragdoll_limb14_vel, ref _ragdoll_limb14_angvel)) return;
    }
    
    public SyncBody(EntityParams entityParams) : base(entityParams)
    {
        // A new entity starts as standing until the first snapshot says otherwise, so clients do
        // not snap it into a ragdoll on creation.
        _standing.Value = true;
    }


    protected override void OnConstructed()
    {
        // Builds the body as soon as the entity exists; the result is ignored here because later
        // entry points call CreateCharacter again while nb is still null.
        CreateCharacter();

        if (Net.IsServer) {
            DraraVan.FixInvSync.NoteContainerVersion(Id, Version);
        }
    }

    /// <summary>
    /// Returns true when nb already exists or was just built, and false in the main menu or when
    /// creation yields null. A local player's existing NetBody is adopted and registered. A remote
    /// player gets a new body built for its selected character. Anything without a BasePlayer
    /// parent is built as an NPC.
    /// </summary>
    private bool CreateCharacter()
    {
        if (nb == null) {
            // nb is recreated at certain points
            if (Util.IsInMainMenu()) {
                return false;
            }
            else if (GetParent<BasePlayer>() is BasePlayer player && player.player != null) {
                if (player.player.IsLocal) {
                    ScavPlayer.TryGetLocalNetBody(out nb); // already created as BasePlayer
                    SyncBody self = this;
                    NetBody._Internal_RegisterLiteNetLib(nb, player.player, ref self);
                    // Only the host corrects the selection on its own local body. A charType
                    // mismatch is logged first, since the mesh is not rebuilt here.
                    if (IsServer && nb != null && nb.body != null) {
                        byte want = (byte)CharacterSpawn.ClampChar(player.player.selectedCharacter);
                        if (nb.body.charType != want) {
                            log.warn($"[CharSelect] local body charType={nb.body.charType} want={want} — correcting charType (mesh may lag until respawn)");
                        }
                        CharacterSpawn.ApplySelectedToSyncBody(this, player.player);
                        CharacterSpawn.EnsureBodySpecies(nb.body);
                    }
                }
                else { // other player
                    if (IsServer) {
                        CharacterSpawn.ApplySelectedToSyncBody(this, player.player);
                    }
                    else if (player.player != null) {
                        // Clients copy the synced choice into the player before building, so
                        // CreateNewPlayerCharacter sees the selected character rather than a stale
                        // one.
                        player.player.selectedCharacter = (byte)CharacterSpawn.ClampChar(characterSelected.Value);
                    }
                    nb = NetBody.CreateNewPlayerCharacter(player.player, this);
                }
            }
            else // enemies and other npcs
            {
                // NPCs spawn at the raw synced position, not the interpolated one.
                nb = NetBody.CreateNewNPC(_position.Value, null, this);
            }

            if (nb != null) {
                // The back-link lets the NetBody reach this entity; it is set on every successful
                // creation path.
                nb.syncBody = this;
                return true;
            }
            return false;
        }
        return true;
    }

    /// <summary>
    /// Registers change callbacks for velocity, move direction, the unchipped flag and the
    /// character choice; the move direction handler does nothing.
    /// </summary>
    protected override void RegisterRPC(ref RPCRegistrator r)
    {
        base.RegisterRPC(ref r);
        r.BindOnChange(this, ref this._velocity, (e) => { this.OnVelocityUpdate(); });
        r.BindOnChange(this, ref this._moveDir, (e) => { this.OnMoveDirUpdate(); });


        r.BindOnChange(this, ref this.Unchipped, (e) => { this.OnUnchippedChange(); });
        r.BindOnChange(this, ref this.characterSelected, (e) => { this.OnCharacterSelectedChanged(); });
    }

    private void OnCharacterSelectedChanged()
    {
        // The clamped choice is copied to the owning player first, even in the main menu, so the
        // player record always follows the synced value.
        byte idx = (byte)CharacterSpawn.ClampChar(characterSelected.Value);
        if (GetParent<BasePlayer>() is BasePlayer owner && owner.player != null)
            owner.player.selectedCharacter = idx;
        if (Util.IsInMainMenu()) return;
        ScavPlayer p = GetParent<BasePlayer>()?.player;
        // On the host the body may be rebuilt for a different species, and nb is then re-pointed
        // at whatever NetBody the player holds afterwards.
        if (p != null && Net.IsServer) {
            CharacterSpawn.ServerRebuildBodyIfSpeciesMismatch(p);
            nb = p.netBody;
            return;
        }
        // A client replaces a remote body whose charType no longer matches. A local body is never
        // replaced here.
        if (nb != null && nb.body != null && nb.body.charType != idx && !nb.IsBodyLocal()) {
            log.warn($"[CharSelect] client recreate body id={Id} was={nb.body.charType} now={idx}");
            NetBody.DestroyNPC(nb);
            nb = null;
            // Without a parent player, nb stays null after the destroy, and the back-link below is
            // skipped.
            if (p != null) {
                p.body = null;
                p.selectedCharacter = idx;
                nb = NetBody.CreateNewPlayerCharacter(p, this);
            }
            if (nb != null) nb.syncBody = this;
        }
        else if (nb == null)
            CreateCharacter();
    }

    private void OnUnchippedChange()
    {
        if (nb != null)
        {
            // The flag is raised only around SetUnchipped and cleared in finally, so an exception
            // cannot leave it set.
            WorldMP.RunUnchippedLock.ApplyingSynced = true;
            try { nb.SetUnchipped(Unchipped.Value); }
            finally { WorldMP.RunUnchippedLock.ApplyingSynced = false; }
        }
    }


    /// <summary>
    /// Does nothing unless a body exists or can be built. The sync vars are written first so the
    /// next snapshots carry the teleport values, then the same packet is applied directly to the
    /// body.
    /// </summary>
    public void ApplyBodyTeleportPacket(BodyTeleportPacket data)
    {
        if (CreateCharacter()) {
            _position.Value = data.Position;
            _velocity.Value = data.Velocity;
            _isRight.Value = data.IsRight;
            _isPiggyback.Value = data.IsPiggyback;
            _piggyback.Value = data.Piggyback;
            ApplyBodyTeleportPacket(nb, data);
        }
    }
    /// <summary>
    /// A RagdollTime of zero or less forces a stand first. Shock then takes RagdollTime, and facing
    /// is applied only if the body ends up standing. An unknown piggyback id starts nothing; a
    /// packet without piggyback ends any current ride.
    /// </summary>
    public static void ApplyBodyTeleportPacket(NetBody nb, BodyTeleportPacket data)
    {
        log.devevent($"BodyTeleportPacket NB {nb}", data.Position);

        if (data.RagdollTime <= 0f) {
            Util.ForceStand(nb.body);
        }

        nb.SetBodyPosition(data.Position);
        nb.body.SetVelocity(data.Velocity);
        nb.body.shock = data.RagdollTime;

        if (nb.body.standing) {
            Util.ForceSwitchDir(nb.body, data.IsRight);
        }

        if (data.IsPiggyback)
        {
            NetBody other_nb;
            if (NetBody.TryGetNetBodyFromId(data.Piggyback, out other_nb))
            {
                nb.StartPiggyback(other_nb);
            }
        }
        else if (nb.piggybacking_on != null)
        {
            nb.StopPiggyback();
        }
    }

    /// <summary>
    /// Runs only after world generation and only for bodies not local. The standing body's velocity
    /// is moved 70 percent of the way to the synced value. For example, current (0, 0) and synced
    /// (10, 0) give (7, 0).
    /// </summary>
    private void OnVelocityUpdate()
    {
        if (Util.IsWorldGenerated()) {
            if (CreateCharacter() && !nb.IsLocal) {
                var vel = Vector2.Lerp(Util_BodyExtensions.GetVelocity(nb.body), _velocity.Value, 0.7f);
                if (nb.body.standing) {
                    nb.body.rb.velocity = vel;
                }
            }
        }
    }

    private void OnMoveDirUpdate()
    {
    }

    /// <summary>
    /// Passes nb even if it is still null, for example when CreateCharacter never succeeded.
    /// </summary>
    protected override void OnDestroy()
    {
        NetBody.DestroyNPC(nb);
    }

    protected override void Update()
    {
        base.Update();
        // Only the host writes snapshots, and only for bodies whose NetBody reports IsLocal.
        if (IsServer && this.CreateCharacter() && this.nb.IsLocal) { // WriteServerData
            this.WriteBodyData();
        }
    }

    protected override void VisualUpdate()
    {
        // Every body not controlled here gets the synced state applied each visual frame; the host simulates every body
        // itself (a client's by its input) and writes their state once a tick, so it applies none back.
        if (!IsServer && this.CreateCharacter() && !nb.IsBodyLocal()) { // ReadClientData
            this.ApplyDataToBody();
        }
    }

    internal void WriteBodyData()
    {
        // The order matters only for ragdoll data: limb values are skipped while piggybacking, so
        // clients keep the last limb snapshot sent before the ride started.
        var pos = nb.GetPosition();
        this._position.Value = pos;
        this._velocity.Value = nb.rb.velocity;
        if (nb.IsBodyLocal())
        {
            this._moveDir.Value = (SByteScalarVec2)nb.moveDir;
        }
        this._targetLookPos.Value = nb.body.targetLookPos;
        this._isRight.Value = nb.body.isRight;
        this._crouching.Value = nb.body.crouching;
        this._offHand.Value = nb.body.handSlot != 0;
        this._standing.Value = nb.body.standing;

        if (!nb.IsPiggybacking()) WriteRagdollData();

        this._isPiggyback.Value = nb.IsPiggybacking();
        if (this._isPiggyback.Value)
        {
            // Written only while piggybacking, which is why readers test _isPiggyback before using
            // this id.
            this._piggyback.Value = nb.piggybacking_on.netId;
        }
    }

    public override string ToString()
    {
        if (nb != null) {
            return nb.ToString();
        }
        else {
            return $"SyncBody(Id: {Id})";
        }
    }

    /// <summary>
    /// Copies look target, move direction, crouch and hand slot every frame. It then handles
    /// piggyback, then position, posture and climbing, then real-time ragdoll posing, and finally
    /// animator and sleep state. nb must be non-null, which VisualUpdate ensures through
    /// CreateCharacter.
    /// </summary>
    internal void ApplyDataToBody()
    {
        Body body = nb.body;

        // smoothly interpolate between most recent snapshots to prevent weird jitter
        body.targetLookPos = _targetLookPos.InterpolatedValue;

        // The byte-packed direction is converted back to a Vector2 on assignment.
        body.moveDir = _moveDir.Value;

        body.crouching = _crouching.Value;
        body.handSlot = _offHand.Value ? 1 : 0;

        
        // StartPiggyback is called again on every frame the flag is set, as long as the target id
        // resolves to a NetBody.
        if (_isPiggyback.Value)
        {
            NetBody pnb;
            if (NetBody.TryGetNetBodyFromId(_piggyback.Value, out pnb))
            {
                nb.StartPiggyback(pnb);
            }
        }
        else if (!nb.IsPiggybacking() || Time.unscaledTime - nb.piggybackStartedUnscaled >= 2f)
        {
            if (nb.IsPiggybacking())
            {
                nb.StopPiggyback();
            }
            // Outside a simulated chunk, a client skips physics-dependent handling and jumps to
            // the forced stand in the else branch below.
            if (Net.IsServer || SharedMain.PositionIsInSimulatedChunk(nb.position))
            {
                // EnemyMoveProbe codes 0 to 3 mark which placement branch ran: interpolated
                // standing, ragdoll snapped, ragdoll left alone, and out of chunk.
                if (nb.body.standing) {
                    var pos = _position.InterpolatedValue;
                    nb.SetBodyPosition(pos);
                    EnemyMoveProbe.Note(this, 0, pos);
                    Util.ForceSwitchDir(body, _isRight.Value);
                }
                else { // we shouldn't be setting ragdoll / standing bodies' positions from outside of their rigidbodies
                    // A ragdolled body is moved to the raw synced position only when
                    // KM.DistanceCheck with 10 returns false; otherwise its rigidbodies keep their
                    // own position.
                    if (!KM.DistanceCheck(nb.body.transform.position, _position.Value, 10f)) {
                        var pos = _position.Value;
                        nb.SetBodyPosition(pos);
                        EnemyMoveProbe.Note(this, 1, pos);
                    }
                    else {
                        EnemyMoveProbe.Note(this, 2, nb.body.transform.position);
                    }
                }

                // For a live local body, the console's noclip position follows it. During world
                // generation without the dev freecam, the camera is snapped to it as well.
                if (Util_BodyExtensions.IsBodyLocal(body) && body.alive)
                {
                    ConsoleScript.instance.noClipPos = body.transform.position;
                    if (Util.IsGeneratingWorld() && !Con._DEV_FREECAM)
                        PlayerCamera.main.transform.position = body.transform.position;
                }

                // Shock is forced to 0 or 100 from the synced posture every frame, overriding any
                // local shock value.
                if (_standing.Value) {
                    body.shock = 0f;
                }
                else {
                    body.shock = 100f;
                }


                // The posture switches only on a mismatch. Limbs are released from kinematic
                // before ForceStand so the stand happens on dynamic rigidbodies.
                if (body.standing != _standing.Value)
                {
                    if (_standing.Value) {
                        ReleaseRemoteLimbs(body);
                        RagdollProbe.Event(body, "snap-stand");
                        Util.ForceStand(body);
                    }
                    else {
                        RagdollProbe.Event(body, "snap-ragdoll");
                        body.Ragdoll();
                    }
                }

                // A remote climber's progress advances by the synced y velocity times 0.1; for
                // example, progress 2 and vy 5 give 2.5. Reaching the top clamps just below
                // totalLength and stops. At or below 0, only the velocity stops. Within grab
                // distance 1 to 2, nothing changes; beyond 2, the climb ends.
                if (body.currentClimbable != null && !body.grounded)
                {
                    var cgi = body.currentClimbable.GetGrabInfo(body.transform.position);
                    if (cgi.distanceToPlayer < 1f)
                    {
                        float new_progress = body.climbableProgress + _velocity.Value.y * 0.1f;
                        if (new_progress >= body.currentClimbable.totalLength)
                        {
                            body.climbableProgress = body.currentClimbable.totalLength - 0.0001f;
                            body.climbVelocity = 0f;
                        }
                        else if (new_progress <= 0f)
                        {
                            body.climbVelocity = 0f;
                        }
                        else
                        {
                            body.climbVelocity = _velocity.Value.y;
                            body.climbableProgress = new_progress;
                        }
                    }
                    else if (cgi.distanceToPlayer > 2f)
                    {
                        body.StopClimbing();
                    }
                }
            }
            else {
                // Outside simulation the body is released, stood up and placed at the raw synced
                // position, whatever its synced posture.
                var pos = _position.Value;
                ReleaseRemoteLimbs(nb.body);
                RagdollProbe.Event(nb.body, "simout-stand");
                Util.ForceStand(nb.body);
                nb.SetBodyPosition(pos);
                EnemyMoveProbe.Note(this, 3, pos);
            }

        }
        // New Ragdoll logic (real time ragdolling)
        readingRagdollData = !Net.IsServer && IsSyncGroupEnabled(SyncGroup.SyncGroup3) && !body.standing && !nb.IsPiggybacking();
        if (readingRagdollData)
        {
            var bodyRb = body.rb;
            // The root rigidbody is made kinematic once, together with the limbs, so that neither
            // integrates against the synced pose.
            if (bodyRb && !bodyRb.isKinematic) {
                bodyRb.velocity = Vector2.zero;
                bodyRb.angularVelocity = 0f;
                bodyRb.interpolation = RigidbodyInterpolation2D.None;
                bodyRb.isKinematic = true;
            }
            ReadRagdollData();
        }

        // Animators are off while limbs come from the network and on otherwise; they are toggled
        // only on change.
        var animate = !readingRagdollData;
        if (body.bodyAnimator != null && body.bodyAnimator.enabled != animate)
            body.bodyAnimator.enabled = animate;
        if (body.armsAnimator != null && body.armsAnimator.enabled != animate)
            body.armsAnimator.enabled = animate;

        // A sleeping remote body is woken as soon as the synced move direction is nonzero, so its
        // input is not ignored.
        if (!Util_BodyExtensions.IsBodyLocal(body)) {
            if (body.sleeping) {
                if (body.moveDir != Vector2.zero) {
                    body.sleeping = false;
                }
            }
        }
    }
}
