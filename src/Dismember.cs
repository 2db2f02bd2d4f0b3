/*
 * Turns hits on NPCs into gore and dismemberment. OnNpcHit is the entry point: it resolves the
 * PuppetMaster and hit muscle, snaps the wound onto the bone collider, applies stains and blood,
 * then picks one outcome in order: torso cut, bullet explosion, limb sever, head wound or a limp
 * hanging limb. Sever hides the limb on every skinned mesh, LODs included, by remapping its bones
 * onto tiny proxy transforms. It then clones the limb mesh onto the loose piece, detaches the
 * muscle through the game and broadcasts the cut. Static sets keyed by native pointers carry
 * per-muscle and per-NPC state between hits until OnSceneChanged clears them, and Update must keep
 * running so limp limbs stay limp.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.AI;
using Il2CppSLZ.Marrow.Combat;
using Il2CppSLZ.Marrow.Data;
using Il2CppSLZ.Marrow.Interaction;
using Il2CppSLZ.Marrow.Pool;
using Il2CppSLZ.Marrow.PuppetMasta;
using MelonLoader;
using UnityEngine;
using Object = UnityEngine.Object;

namespace GorePlus
{
    /// <summary>
    /// The cutting itself.
    /// </summary>
    internal static class Dismember
    {
        /// <summary>
        /// muscleIndex indexes pm.muscles. Every guard below returns silently, so a hit that fails
        /// any check produces no blood or gore at all.
        /// </summary>
        public static void OnNpcHit(SubBehaviourHealth health, int muscleIndex, Attack attack)
        {
            if (!Settings.Enabled.Value) return;
            if (health == null) return;

            // Without a PuppetMaster there are no muscles or joints to cut, so nothing else can
            // happen.
            PuppetMaster pm = health.behaviour != null ? health.behaviour.puppetMaster : null;
            if (pm == null) return;

            var muscles = pm.muscles;
            // An out-of-range index is ignored instead of throwing.
            if (muscles == null || muscleIndex < 0 || muscleIndex >= muscles.Length) return;

            Muscle muscle = muscles[muscleIndex];
            if (muscle == null || muscle.transform == null) return;

            // A muscle with no props is treated as Spine, so it takes the torso path further down.
            Muscle.Group group = muscle.props != null ? muscle.props.group : Muscle.Group.Spine;
            float damage = attack.damage;
            AttackType type = attack.attackType;
            Vector3 pos = attack.origin;
            // Unity's Vector3 == compares approximately, so an origin at or very near zero counts
            // as missing and the bone position is used instead.
            if (pos == Vector3.zero) pos = muscle.transform.position;

            // The counter caps logging at 400 hits until OnSceneChanged resets it.
            if (Settings.LogHits.Value && _loggedHits < 400)
            {
                _loggedHits++;
                Core.Log.Msg($"hit {muscle.name} [{group}] type={type} dmg={damage:0.###} " +
                    $"limbHP={health.maxAppendageHp:0.###} maxHP={health.maxHitPoints:0.###} " +
                    $"organic={health.isOrganic} dead={pm.isDead}");
            }

            bool organic = health.isOrganic;
            Vector3 hitDir = attack.direction;

            // Snap the wound onto the real body surface. Without this, a hit on the side of a torso or
            // a limb next to the body shows up floating in mid-air or jammed inside the bone.
            SnapToBody(muscle.transform, ref pos, out Vector3 hitNormal);
            // The outward direction prefers the snapped collider normal, then the attack normal,
            // then the reversed hit direction. A squared length over 0.01 means a length over 0.1.
            Vector3 outward = hitNormal.sqrMagnitude > 0.01f ? hitNormal
                : (attack.normal.sqrMagnitude > 0.01f ? attack.normal : -hitDir);

            // The NPC's own shader has to be in hand before we split any skin, since the new skins we
            // create reference it too.
            if (!Flesh.HasLit && organic) GrabLitShader(pm);

            // Logs the raw origin next to the snapped point, so you can see how far SnapToBody
            // moved the wound.
            Core.Trace("hit", $"{muscle.name} type={type} dmg={damage:0.##} origin={attack.origin} " +
                              $"snapped={pos} collider={(attack.collider != null ? attack.collider.name : "null")}");

            // Despite its name this also covers Blunt. Only Piercing and other types are left out,
            // so bullets never get OnMeleeHit stains.
            bool sharp = type == AttackType.Blade || type == AttackType.Sawing || type == AttackType.Blunt;

            // ---- Baseline flesh reaction ----
            // Every melee hit that should cut flesh also marks the skin and sprays some blood, whether or
            // not it goes on to sever a limb.
            if (organic && damage >= 0.05f)
            {
                // Squelch strength is half the damage, so a 0.4 hit plays at 0.2. Hits under 0.2
                // still stain but make no sound.
                if (damage >= 0.2f) Sfx.Squelch(pos, damage / 2f);
                Stains.OnBodyHit(muscle.transform, pos, outward, damage);
                if (sharp) Stains.OnMeleeHit(pos, attack.collider, pm);
            }
            if (organic && Settings.Blood.Value)
            {
                // Every organic hit sprays when Blood is on, even below the 0.05 stain threshold.
                Blood.Hit(pos, hitDir, attack.normal, damage);
                // A cut that doesn't sever still parts the flesh: visible damage, not just a damaged bar.
                if (type != AttackType.Blunt && damage >= 0.1f)
                {
                    // The wound faces along the attack normal, not the snapped collider normal
                    // used for stains.
                    Vector3 woundDir = attack.normal.sqrMagnitude > 0.01f ? attack.normal : -hitDir;
                    Blood.Wound(muscle.transform, pos, woundDir, damage);
                }
            }
            // The blood pool is added only once per NPC, shared with KillAndBleedOut through
            // _bledOut.
            if (organic) StartBleedOutIfDead(pm);

            // With dismemberment off, the stains, blood and bleed-out above still happen.
            if (!Settings.Dismemberment.Value) return;

            // The torso itself goes first, since hits there otherwise just lower the spinal cord health.
            if (group == Muscle.Group.Spine)
            {
                if (!Settings.TorsoCuts.Value) return;
                // A spine hit anywhere is resolved to the waist muscle. If every spine muscle is
                // already severed, nothing more happens.
                int waist = FindWaistIndex(pm);
                if (waist < 0) return;
                Muscle waistMuscle = muscles[waist];
                // Damage is weighed and accumulated against the waist muscle, not the spine
                // segment that was actually struck.
                if (ShouldSeverTorso(health, pm, waistMuscle, type, damage))
                {
                    // A torso cut never explodes, and it always kills the NPC right after.
                    Sever(pm, waistMuscle, waist, hitDir, organic, false);
                    KillAndBleedOut(health, pm, organic);
                }
                // Spine hits never fall through to the limb logic below, whether or not the torso
                // was cut.
                return;
            }

            // Precise cuts: a sword that catches an arm right at its end can snap the forearm off instead
            // of mangling the shoulder. Only torso limbs, and only away from the spine.
            bool torsoLimb = group == Muscle.Group.Arm || group == Muscle.Group.Leg;
            // Only blades and saws on arms or legs can move the cut outward onto a child joint.
            if (Settings.PreciseCuts.Value && torsoLimb && (type == AttackType.Blade || type == AttackType.Sawing))
            {
                int child = NearChildJoint(pm, muscle, pos);
                if (child >= 0)
                {
                    // From here on, every decision uses the child muscle and its group, which may
                    // be Hand or Foot.
                    muscleIndex = child;
                    muscle = muscles[child];
                    group = muscle.props.group;
                }
            }

            bool isHead = group == Muscle.Group.Head;

            // Explosion is checked first so a strong bullet bursts the limb instead of just
            // severing it. When it fires, ShouldSever is never called, so this hit adds nothing to
            // the accumulated damage.
            if (ShouldExplode(health, pm, group, type, damage))
            {
                // Sever returns false for a muscle that is already cut, and then neither the kill
                // nor the maim runs.
                if (Sever(pm, muscle, muscleIndex, hitDir, organic, true))
                {
                    // Losing the head kills at once. Losing a limb starts a bleed-out at the
                    // normal pace (slower = 1).
                    if (isHead) KillAndBleedOut(health, pm, organic);
                    else Maim(health, pm, group, organic, 1f);
                }
            }
            else if (ShouldSever(health, pm, muscle, group, type, damage))
            {
                // ShouldSever has already added this hit to the muscle's accumulated damage
                // whenever it did not sever instantly.
                if (Sever(pm, muscle, muscleIndex, hitDir, organic, false))
                {
                    if (isHead) KillAndBleedOut(health, pm, organic);
                    else Maim(health, pm, group, organic, 1f);
                }
            }
            else if (isHead)
            {
                // Hits that don't sever the head can still open a wound on it.
                if (organic) TryHeadWound(health, muscle, type, damage, pos, outward);
            }
            else if (IsCuttable(group) && ShouldHang(health, pm, muscle, type, damage))
            {
                // ShouldHang reads accumulated damage that already includes this hit, added by
                // ShouldSever just above.
                MakeLimp(pm, muscleIndex);
                if (organic)
                {
                    Sfx.Crack(pos);
                    Blood.Stump(muscle.transform, pos, outward, 0.45f, 8f);
                    // With slower = 1.5 the bleed-out lasts half again as long as after a full
                    // sever.
                    Maim(health, pm, group, organic, 1.5f);
                }
            }
        }

        /// <summary>Finds the BehaviourPuppet next to the PuppetMaster, searching a few parents up, and caches it.</summary>
        private static BehaviourPuppet FindPuppet(PuppetMaster pm)
        {
            // A cached null does not count as a hit, so a puppet that was not found before is
            // searched for again.
            if (_puppets.TryGetValue(pm.Pointer, out BehaviourPuppet cached) && cached != null) return cached;

            BehaviourPuppet found = null;
            Transform node = pm.transform;
            // Searches the PuppetMaster's own transform, its parent and its grandparent in turn,
            // including inactive children, and stops at the first match.
            for (int i = 0; i < 3 && node != null && found == null; i++, node = node.parent)
                found = node.GetComponentInChildren<BehaviourPuppet>(true);

            // Null results are cached too. They only record the attempt, since the lookup above
            // retries them.
            _puppets[pm.Pointer] = found;
            Core.Trace("maim", "BehaviourPuppet for " + pm.name + ": " + (found != null ? found.name : "not found"));
            return found;
        }

        /// <summary>
        /// Hit reports give back a damage zone collider that doesn't always sit on the body at all.
        /// Pulling the wound onto the closest point of the bone's own collider puts it where skin really is.
        /// </summary>
        private static void SnapToBody(Transform bone, ref Vector3 pos, out Vector3 normal)
        {
            // On any early return the normal stays zero, and OnNpcHit's zero-length check falls
            // back to the attack normal.
            normal = Vector3.zero;
            if (bone == null) return;

            float best = float.MaxValue;
            Vector3 bestPoint = pos;
            Collider bestCol = null;
            // Only colliders on the bone itself are used, not those on child bones. A collider
            // that throws from ClosestPoint is skipped.
            foreach (Collider c in bone.GetComponents<Collider>())
            {
                if (c == null || !c.enabled) continue;
                Vector3 p;
                try { p = c.ClosestPoint(pos); } catch { continue; }
                float d = (p - pos).sqrMagnitude;
                // Keeps the surface point nearest to the hit by squared distance, along with the
                // collider that produced it.
                if (d < best) { best = d; bestPoint = p; bestCol = c; }
            }
            if (bestCol == null) return;

            Vector3 center = bestCol.bounds.center;
            // ClosestPoint returns the query point itself when that point is inside the collider,
            // so a distance of about zero (under 1 mm) means the hit was inside.
            if (best < 0.000001f)
            {
                // The point is already inside the collider, so work the surface direction out another way.
                Vector3 away = pos - center;
                // If the hit lies on the bounds centre there is no direction to cast along, so pos
                // and normal stay as they were.
                if (away.sqrMagnitude < 0.000001f) return;
                // Starts 0.5 units out from the centre along the centre-to-hit line and casts back
                // inward up to 0.6 units. If the ray misses, pos and normal are left unchanged.
                var ray = new Ray(center + away.normalized * 0.5f, -away.normalized);
                if (bestCol.Raycast(ray, out var hit, 0.6f))
                {
                    pos = hit.point;
                    normal = hit.normal;
                }
                return;
            }

            pos = bestPoint;
            // The normal is approximated as the direction from the collider's bounds centre to the
            // surface point.
            normal = (bestPoint - center).normalized;
        }

        private static void GrabLitShader(PuppetMaster pm)
        {
            // The flag is set before the attempt and OnSceneChanged never clears it, so this runs
            // at most once, even if it throws.
            if (_litGrabbed) return;
            _litGrabbed = true;
            try
            {
                foreach (var (smr, isLodZero) in CollectSkins(FindNpcRoot(pm)))
                {
                    // Uses the material of the first main LOD skin that has one.
                    if (isLodZero && smr.sharedMaterial != null) { Flesh.TryUseNpcShader(smr.sharedMaterial); break; }
                }
            }
            catch (Exception e) { Core.Debug("Couldn't grab the NPC shader early: " + e.Message); }
        }

        /// <summary>The joint nearest the hit among the limb's own children.</summary>
        private static int NearChildJoint(PuppetMaster pm, Muscle muscle, Vector3 pos)
        {
            // Returns the muscle index of the chosen child joint, or -1 if none qualifies.
            var children = muscle.childIndexes;
            if (children == null || children.Length == 0 || muscle.transform == null) return -1;

            Vector3 origin = muscle.transform.position;
            int bestIndex = -1;
            float bestDist = float.MaxValue;
            foreach (int ci in children)
            {
                if (ci < 0 || ci >= pm.muscles.Length) continue;
                Muscle child = pm.muscles[ci];
                if (child == null || child.transform == null || child.props == null) continue;
                // Children that are already cut cannot be picked again.
                if (_severedMuscles.Contains(child.Pointer)) continue;

                var g = child.props.group;
                // Only limb groups qualify, so spine or head children can never become the cut
                // point.
                if (g != Muscle.Group.Arm && g != Muscle.Group.Hand &&
                    g != Muscle.Group.Leg && g != Muscle.Group.Foot) continue;

                Vector3 childPos = child.transform.position;
                Vector3 bone = childPos - origin;
                // Skips children that sit on top of the parent joint, since projecting onto a
                // near-zero bone would divide by almost nothing.
                if (bone.sqrMagnitude < 0.0001f) continue;

                // Only joints out past the middle of the bone, so the torso is never an option.
                float along = Vector3.Dot(pos - origin, bone) / bone.sqrMagnitude;
                if (along <= 0.65f) continue;

                // Among the qualifying children, the one whose joint is nearest the hit wins.
                float d = (pos - childPos).sqrMagnitude;
                if (d < bestDist) { bestDist = d; bestIndex = ci; }
            }
            return bestIndex;
        }

        /// <summary>Torn-off limbs dangle instead of the joint being deleted out from under the body.</summary>
        private static bool ShouldHang(SubBehaviourHealth health, PuppetMaster pm, Muscle muscle,
                                       AttackType type, float damage)
        {
            if (!Settings.HangingLimbs.Value) return false;
            // A limb hangs only once. Later hits on it go through sever checks only.
            if (_limpMuscles.Contains(muscle.Pointer)) return false;
            // Piercing and other attack types never make a limb hang.
            if (type != AttackType.Blade && type != AttackType.Sawing
                && type != AttackType.Blunt) return false;

            float hp = LimbHp(health);
            float effective = damage * (pm.isDead ? Settings.DeadDamageMultiplier.Value : 1f);
            float target = hp * (type == AttackType.Blunt ? Settings.BluntSeverFraction.Value
                                                           : Settings.BladeSeverFraction.Value);

            _accumulated.TryGetValue(muscle.Pointer, out float acc);
            // The limb hangs at 65% of the instant-sever damage, or at 60% of the cumulative
            // threshold. With hp 100 and a blade fraction of 0.5, a single blade hit of 32.5 is
            // enough. The accumulated value is only read here, never added to.
            return effective >= target * 0.65f || acc >= hp * Settings.CumulativeSeverFraction.Value * 0.6f;
        }

        /// <summary>Marks a limb as no longer holding itself up.</summary>
        private static void MakeLimp(PuppetMaster pm, int index)
        {
            var muscles = pm.muscles;
            if (index < 0 || index >= muscles.Length) return;
            Muscle m = muscles[index];
            // The Add doubles as the guard, so a muscle reached twice, or one already limp, is
            // skipped along with its children.
            if (m == null || !_limpMuscles.Add(m.Pointer)) return;

            // Registered so that Update can keep re-applying the zero weight.
            _limpList.Add(m);
            ApplyLimp(m);
            Core.Trace("limp", m.name + " goes limp");

            // Every muscle below this one goes limp too, so a hanging arm takes its hand with it.
            if (m.childIndexes != null)
                foreach (int ci in m.childIndexes) MakeLimp(pm, ci);
        }

        /// <summary>
        /// Zeroes the limb's joint muscle strength, so the body hangs off it as a ragdoll chain.
        /// </summary>
        private static void ApplyLimp(Muscle m)
        {
            try
            {
                // Both the configured props and the runtime state multipliers are zeroed. The
                // damper is left at 0.15 rather than zero, so the chain still has some damping.
                if (m.props != null)
                {
                    m.props.muscleWeight = 0f;
                    m.props.muscleDamper = 0.15f;
                }
                // The state is copied to a local, edited, then assigned back so the change goes
                // through the setter. Any failure leaves the muscle untouched.
                var st = m.state;
                st.muscleWeightMlp = 0f;
                st.muscleDamperMlp = 0.15f;
                m.state = st;
            }
            catch { }
        }

        /// <summary>
        /// Wrappers of every limp muscle, walked by Update on each call and cleared on scene
        /// change.
        /// </summary>
        private static readonly List<Muscle> _limpList = new List<Muscle>();

        /// <summary>
        /// Re-applies limpness on every call, so any other change to these muscle values is
        /// overwritten again. It walks backwards so RemoveAt does not skip the next entry.
        /// </summary>
        public static void Update()
        {
            if (_limpList.Count == 0) return;
            for (int i = _limpList.Count - 1; i >= 0; i--)
            {
                Muscle m = _limpList[i];
                bool gone;
                // Touching a destroyed object can throw, and that also counts as gone.
                try { gone = m == null || m.transform == null; } catch { gone = true; }
                if (gone) { _limpList.RemoveAt(i); continue; }
                ApplyLimp(m);
            }
        }

        /// <summary>Repeated hits to the head punch holes in it rather than one stump across it.</summary>
        private static void TryHeadWound(SubBehaviourHealth health, Muscle head, AttackType type,
                                         float damage, Vector3 pos, Vector3 outward)
        {
            if (!Settings.HeadWounds.Value) return;
            // A head that has already been cut off gets no more wounds.
            if (_severedMuscles.Contains(head.Pointer)) return;

            float hp = LimbHp(health);
            // Only a real blow leaves a mark, never every glancing scratch.
            float floor = type == AttackType.Blunt ? 0.5f : (type == AttackType.Piercing ? 0.1f : 0.25f);
            if (damage < hp * floor) return;

            _headWounds.TryGetValue(head.Pointer, out int wounds);
            // Each head gets at most three wounds. The counter is stored per head muscle pointer.
            if (wounds >= 3) return;
            _headWounds[head.Pointer] = wounds + 1;

            Core.Trace("headwound", $"at {pos}");
            // A zero outward direction falls back to straight up, so the cap and gore still have
            // an orientation.
            outward = outward.sqrMagnitude > 0.0001f ? outward.normalized : Vector3.up;

            // The cap is sunk 1.2 cm below the surface along the outward direction, with a 2.8 cm
            // radius.
            Flesh.Cap(head.transform, pos - outward * 0.012f, outward, 0.028f, 0f, false);
            Flesh.Gibs(pos, outward, 3, 0.05f);
            Blood.Stump(head.transform, pos, outward, 0.55f, 7f);
            Stains.OnBodyHit(head.transform, pos, outward, 2f);
            Stains.NearPlayer(pos, 0.5f);
            Sfx.Crack(pos);
        }

        /// <summary>
        /// Weakens a maimed NPC over time instead of dropping it at once: a crippled remnant keeps
        /// fighting feebly, and a bleeding one is killed once its time runs out.
        /// </summary>
        private static void Maim(SubBehaviourHealth health, PuppetMaster pm, Muscle.Group group, bool organic, float slower)
        {
            // Dead NPCs are never maimed, since Weaken would only kill them again.
            if (pm == null || pm.isDead) return;

            if ((group == Muscle.Group.Leg || group == Muscle.Group.Foot) && Settings.CrippledNpcs.Value)
                _crippled.Add(pm.Pointer);

            bool bleeds = organic && Settings.BleedOut.Value;
            // An NPC that neither bleeds nor is crippled is not weakened at all.
            if (!bleeds && !_crippled.Contains(pm.Pointer)) return;
            // Only the first maim per NPC starts Weaken, and its duration stands. A later leg loss
            // can still add _crippled, which the running coroutine picks up on its next tick.
            if (!_maimed.Add(pm.Pointer)) return;

            // Bleed time is BleedOutSeconds times slower, at least one second. For example, 20
            // seconds with slower 1.5 gives 30. A cripple that does not bleed gets infinite time,
            // so it is never killed.
            float seconds = bleeds ? Mathf.Max(1f, Settings.BleedOutSeconds.Value * slower) : float.PositiveInfinity;
            Core.Trace("maim", $"{pm.name}: crippled={_crippled.Contains(pm.Pointer)} bleedOut={(bleeds ? seconds.ToString("0") + "s" : "off")}");
            MelonCoroutines.Start(Weaken(health, pm, seconds));
        }

        private static IEnumerator Weaken(SubBehaviourHealth health, PuppetMaster pm, float seconds)
        {
            float start = Time.time;
            float startWeight = 1f;
            // If the current muscle weight cannot be read, the fade starts from 1.
            try { startWeight = pm.muscleWeight; } catch { }

            while (Time.time - start < seconds)
            {
                bool gone;
                // Stops without killing if the NPC dies or is destroyed first.
                try { gone = pm == null || health == null || pm.isDead; } catch { yield break; }
                if (gone) yield break;

                // t runs from 0 to 1 over the bleed time and stays 0 when the time is infinite.
                float t = float.IsInfinity(seconds) ? 0f : (Time.time - start) / seconds;
                // Weight eases down quadratically to 30% of the start value: at t = 0.5 it is 1 −
                // 0.7 × 0.25 = 0.825 of the start, and at t = 1 it is 0.3.
                float weight = startWeight * Mathf.Lerp(1f, 0.3f, t * t);

                bool cripple = _crippled.Contains(pm.Pointer);
                // Cripples are held at 0.28 or lower, whatever the bleed curve gives.
                if (cripple) weight = Mathf.Min(weight, 0.28f);

                try { pm.muscleWeight = weight; } catch { yield break; }

                BehaviourPuppet bp = FindPuppet(pm);
                if (bp != null)
                {
                    try
                    {
                        // The unpinned weight multiplier is kept between 0.15 and 1, even when the
                        // muscle weight drops lower.
                        bp.unpinnedMuscleWeightMlp = Mathf.Clamp(weight, 0.15f, 1f);
                        // The puppet is unpinned every tick once crippled, or once 60% of the
                        // bleed time has passed.
                        if (cripple || t > 0.6f) bp.Unpin();
                    }
                    catch { }
                }
                // The loop ticks every 0.2 seconds.
                yield return new WaitForSeconds(0.2f);
            }

            bool stillAlive;
            // Reached only when the bleed time was finite and has run out.
            try { stillAlive = pm != null && health != null && !pm.isDead; } catch { stillAlive = false; }
            if (stillAlive) KillAndBleedOut(health, pm, true);
        }

        private static void StartBleedOutIfDead(PuppetMaster pm)
        {
            if (!pm.isDead || !_bledOut.Add(pm.Pointer)) return;
            // The pool is placed at the first muscle's bone, or with no transform if there are no
            // muscles. It is smaller (1.6) than the one KillAndBleedOut adds (2.2).
            Blood.Pool(pm.muscles != null && pm.muscles.Length > 0 ? pm.muscles[0]?.transform : null, 1.6f);
        }

        private static void KillAndBleedOut(SubBehaviourHealth health, PuppetMaster pm, bool organic)
        {
            // A failed kill is only logged, and the blood pool is still added.
            try { health.Kill(); }
            catch (Exception ex) { Core.Log.Warning("Couldn't kill NPC: " + ex.Message); }

            // The _bledOut check means an NPC gets one pool at most, whichever path reaches it
            // first.
            if (organic && _bledOut.Add(pm.Pointer))
                Blood.Pool(pm.muscles != null && pm.muscles.Length > 0 ? pm.muscles[0]?.transform : null, 2.2f);
        }

        /// <summary>The lowest spine segment whose severing would sever the torso itself.</summary>
        private static int FindWaistIndex(PuppetMaster pm)
        {
            // An exact, case-insensitive "Spine_M" wins at once. Otherwise the first spine-group
            // muscle whose name contains "spine" is used, or -1 if there is none. Severed segments
            // are skipped, so a second cut falls to the next segment.
            var muscles = pm.muscles;
            int fallback = -1;
            for (int i = 0; i < muscles.Length; i++)
            {
                Muscle m = muscles[i];
                if (m == null || m.props == null) continue;
                if (m.props.group != Muscle.Group.Spine) continue;
                if (_severedMuscles.Contains(m.Pointer)) continue;
                string n = m.name ?? "";
                if (n.Equals("Spine_M", StringComparison.OrdinalIgnoreCase)) return i;
                if (fallback < 0 && n.IndexOf("spine", StringComparison.OrdinalIgnoreCase) >= 0)
                    fallback = i;
            }
            return fallback;
        }

        /// <summary>
        /// Blades and saws cut the torso at once at TorsoSeverFraction of limb HP; blunt and
        /// piercing hits need twice that. Other attack types never cut it and add nothing to the
        /// total.
        /// </summary>
        private static bool ShouldSeverTorso(SubBehaviourHealth health, PuppetMaster pm, Muscle waist,
                                             AttackType type, float damage)
        {
            float hp = LimbHp(health);
            float effective = damage * (pm.isDead ? Settings.DeadDamageMultiplier.Value : 1f);
            float instant = hp * Settings.TorsoSeverFraction.Value;

            if (type == AttackType.Blunt || type == AttackType.Piercing)
            {
                if (effective >= instant * 2f) return true;
            }
            else if (type == AttackType.Blade || type == AttackType.Sawing)
            {
                if (effective >= instant) return true;
            }
            else return false;

            // Only hits that did not cut instantly are added. For either family, the cut happens
            // when the total reaches twice the instant threshold. For example, with hp 100 and a
            // fraction of 0.6, the total needed is 120.
            _accumulated.TryGetValue(waist.Pointer, out float acc);
            acc += effective;
            _accumulated[waist.Pointer] = acc;
            return acc >= instant * 2f;
        }

        private static bool IsCuttable(Muscle.Group group)
        {
            // Heads are cuttable only when AllowHeads is on. Spine and any other group never are.
            if (group == Muscle.Group.Head) return Settings.AllowHeads.Value;
            return group == Muscle.Group.Arm || group == Muscle.Group.Hand ||
                   group == Muscle.Group.Leg || group == Muscle.Group.Foot;
        }

        private static float LimbHp(SubBehaviourHealth health)
        {
            float v = health.maxAppendageHp;
            // Without a per-limb HP, half the max HP is used, never below 0.01. For example,
            // maxHitPoints 10 gives 5.
            return v > 0f ? v : Mathf.Max(health.maxHitPoints * 0.5f, 0.01f);
        }

        private static bool ShouldExplode(SubBehaviourHealth health, PuppetMaster pm, Muscle.Group group,
                                          AttackType type, float damage)
        {
            // Only bullets can explode a limb. This check keeps no running total, so only a single
            // hit can trigger it.
            if (!Settings.BulletGore.Value || type != AttackType.Piercing) return false;
            if (!IsCuttable(group)) return false;

            float effective = damage * (pm.isDead ? Settings.DeadDamageMultiplier.Value : 1f);
            // Heads and limbs use separate fractions of the same limb HP.
            float fraction = group == Muscle.Group.Head ? Settings.HeadExplodeFraction.Value
                                                        : Settings.LimbExplodeFraction.Value;
            return effective >= LimbHp(health) * fraction;
        }

        private static bool ShouldSever(SubBehaviourHealth health, PuppetMaster pm, Muscle muscle,
                                        Muscle.Group group, AttackType type, float damage)
        {
            if (!IsCuttable(group)) return false;

            float hp = LimbHp(health);
            float effective = damage * (pm.isDead ? Settings.DeadDamageMultiplier.Value : 1f);

            float instantFraction;
            // Blunt and piercing share the blunt fraction, and blades and saws use the blade
            // fraction. Any other attack type can never sever.
            if (type == AttackType.Blunt || type == AttackType.Piercing) instantFraction = Settings.BluntSeverFraction.Value;
            else if (type == AttackType.Blade || type == AttackType.Sawing)
                instantFraction = Settings.BladeSeverFraction.Value;
            else return false;

            if (effective >= hp * instantFraction) return true;

            // Only hits below the instant threshold are added. Sever removes the muscle's total
            // once the cut happens.
            _accumulated.TryGetValue(muscle.Pointer, out float acc);
            acc += effective;
            _accumulated[muscle.Pointer] = acc;
            return acc >= hp * Settings.CumulativeSeverFraction.Value;
        }

        /// <summary>
        /// Finds a muscle by name and dismembers it. Used on clients when the host reports a sever, so
        /// everyone ends up with the same body. Does not re-broadcast.
        /// </summary>
        public static void SeverByName(GameObject entityRoot, string muscleName, Vector3 hitDir, bool explode, bool organic)
        {
            if (entityRoot == null) return;
            // Uses the first PuppetMaster under the root and the first muscle with that exact
            // name.
            var pm = entityRoot.GetComponentInChildren<PuppetMaster>();
            if (pm == null || pm.muscles == null) return;

            var muscles = pm.muscles;
            for (int i = 0; i < muscles.Length; i++)
            {
                Muscle m = muscles[i];
                if (m != null && m.name == muscleName)
                {
                    // fromNetwork keeps Sever from broadcasting again. A muscle that is already
                    // cut locally is ignored through _severedMuscles.
                    Sever(pm, m, i, hitDir, organic, explode, true);
                    return;
                }
            }
        }

        /// <summary>Returns false only if the muscle was already severed and nothing further should happen.</summary>
        private static bool Sever(PuppetMaster pm, Muscle muscle, int muscleIndex,
                                  Vector3 hitDir, bool organic, bool explode, bool fromNetwork = false)
        {
            // The muscle is recorded as severed before any other check. Even when it returns false
            // below for a missing bone or joint, later hits treat it as already cut.
            if (!_severedMuscles.Add(muscle.Pointer)) return false;
            _accumulated.Remove(muscle.Pointer);

            Transform targetBone = muscle.target;
            Transform physicsBone = muscle.transform;
            if (targetBone == null || physicsBone == null) return false;

            // Bone names are gathered for this muscle and every muscle below it, and matched by
            // name against each skin's own bone array.
            var severedNames = CollectSeveredBoneNames(pm, muscleIndex);

            ConfigurableJoint joint = null;
            // The joint comes from the marrow joint first, then from a ConfigurableJoint on the
            // physics bone.
            if (muscle.marrowJoint != null) joint = muscle.marrowJoint._configurableJoint;
            if (joint == null) joint = physicsBone.GetComponent<ConfigurableJoint>();
            if (joint == null)
            {
                Core.Log.Warning("No joint on " + muscle.name + ", can't sever.");
                return false;
            }

            GameObject npcRoot = FindNpcRoot(pm);
            int severedCount = 0;
            int skinsTouched = 0;

            // The skin list is built once and used both to pick up the shader and to split the
            // meshes.
            var skins = CollectSkins(npcRoot);
            var severedSet = new HashSet<string>(severedNames);

            // Needed before any partial skin is split, because the new skins reuse it and every one of
            // them has to match, LODs included.
            if (organic)
            {
                foreach (var (smrGrab, lodZero) in skins)
                    if (lodZero && smrGrab.sharedMaterial != null) { Flesh.TryUseNpcShader(smrGrab.sharedMaterial); break; }
            }

            // The joint position is taken before the detach and the impulse, so caps, blood and
            // proxies all sit where the cut was.
            Vector3 jointPos = physicsBone.position;

            // Everything else the game has mounted on this entity. Bone chains can share bones between
            // limbs, so each boundary joint needs to be able to tell which side is which.
            HashSet<string> muscleNames = new HashSet<string>();
            // Target and physics bone names for every muscle on the body, cut or not.
            // AdoptLimbHelpers uses them to tell real body bones from unrigged helpers.
            foreach (Muscle m in pm.muscles)
            {
                if (m == null) continue;
                if (m.target != null) muscleNames.Add(m.target.name);
                if (m.transform != null) muscleNames.Add(m.transform.name);
            }

            // Every skin on the body gets split, LODs included.
            foreach (var (smr, isLodZero) in skins)
            {
                // Only main LOD skins get a loose limb copy, and exploded limbs get none.
                // severedCount counts only the main skins that were split.
                if (SplitSkin(smr, severedSet, jointPos, physicsBone, muscleNames, makeLimb: isLodZero && !explode))
                {
                    skinsTouched++;
                    if (isLodZero) severedCount++;
                }
            }

            // The stump is anchored on the nearest parent muscle. If there is none, it goes on the
            // nearest muscle outside the severed subtree.
            Transform proxyParent = ParentBone(pm, muscleIndex, jointPos) ??
                                    NearestRemainingBone(pm, muscleIndex, jointPos);

            // Grows straight out from the joint, where the cut actually is.
            Vector3 stumpDir = proxyParent != null ? jointPos - proxyParent.position : Vector3.zero;
            // If the stump direction is degenerate, it falls back to the reversed hit direction,
            // then to straight up.
            if (stumpDir.sqrMagnitude < 0.0001f)
                stumpDir = hitDir.sqrMagnitude > 0.0001f ? -hitDir : Vector3.up;
            stumpDir.Normalize();

            float radius = Flesh.RadiusFor(muscle.name);
            string muscleName = muscle.name;

            // The game's own removal is tried first. If it throws, the joint is killed through the
            // PuppetMaster, and if that throws too, the joint component is destroyed.
            try { pm.RemoveMuscleRecursive(joint, false, true, MuscleRemoveMode.Sever); }
            catch (Exception ex)
            {
                Core.Log.Warning($"Game detach failed for {muscle.name} ({ex.GetType().Name}); breaking the joint instead.");
                try { pm.KillJoint(joint); }
                catch { Object.Destroy(joint); }
            }

            // A cut that split no main skin is logged with the root, skin count and chain bones to
            // help match names.
            if (severedCount == 0)
            {
                Core.Log.Warning($"Couldn't split the mesh for {muscleName}: root={(npcRoot != null ? npcRoot.name : "null")}, " +
                    $"skins={skins.Count}, bones in chain=[{string.Join(", ", severedNames)}]" +
                    (skins.Count > 0 ? ", first skin bones=[" + FirstBones(skins[0].smr) + "]" : ""));
            }

            if (organic)
            {
                if (explode) Sfx.Burst(jointPos); else { Sfx.Crack(jointPos); Sfx.Squelch(jointPos, 1f); }
                Stains.MarkBloody(physicsBone);
                Stains.MarkBloody(proxyParent);
                Stains.NearPlayer(jointPos, explode ? 1f : 0.7f);
            }

            if (organic && proxyParent != null)
            {
                // The body-side cap goes on the stump anchor. Limbs with a radius of 0.1 or more
                // use the larger settings.
                Flesh.Cap(proxyParent, jointPos, stumpDir, radius, radius >= 0.1f ? 0.9f : 0.7f, radius >= 0.1f);
                Blood.Stump(proxyParent, jointPos, stumpDir, 1f, -1f);
            }

            if (explode)
            {
                // An exploded limb's bone is deactivated, so the gibs below stand in for the whole
                // piece.
                physicsBone.gameObject.SetActive(false);
                if (organic)
                {
                    Vector3 burstDir = hitDir.sqrMagnitude > 0.0001f ? hitDir.normalized : stumpDir;
                    // Gibs start 1.5 radii out from the joint along the stump direction.
                    Vector3 gibOrigin = jointPos + stumpDir * radius * 1.5f;

                    Flesh.Gibs(gibOrigin, burstDir, Settings.GibCount.Value, radius * 2.2f);
                    if (Settings.Blood.Value)
                    {
                        // Two sprays go in opposite directions along the burst line.
                        Blood.Hit(gibOrigin, burstDir, stumpDir, 4f);
                        Blood.Hit(gibOrigin, -burstDir, stumpDir, 4f);
                        if (Settings.BloodSplatters.Value)
                            for (int i = 0; i < 6; i++)
                                Blood.Splatter(gibOrigin,
                                    (burstDir + UnityEngine.Random.insideUnitSphere * 0.8f).normalized,
                                    0.25f + UnityEngine.Random.value * 0.25f);
                    }
                }
            }
            else
            {
                Rigidbody rb = physicsBone.GetComponent<Rigidbody>();
                if (rb != null && hitDir.sqrMagnitude > 0.0001f)
                    rb.AddForce(hitDir.normalized * 2.5f, ForceMode.VelocityChange);

                if (organic)
                {
                    // The loose piece gets its own cap, facing back toward the body.
                    Flesh.Cap(physicsBone, jointPos, -stumpDir, radius, radius >= 0.1f ? 1.2f : 2.2f, true);
                    Blood.Stump(physicsBone, jointPos, -stumpDir, 0.6f, -1f);
                    if (Settings.Blood.Value) Blood.Hit(jointPos, hitDir, stumpDir, 3f);

                    // Organs appear only when a spine muscle is cut, which means only on torso
                    // cuts.
                    if (Settings.Organs.Value && muscle.props != null &&
                        muscle.props.group == Muscle.Group.Spine && proxyParent != null)
                        Flesh.Organs(proxyParent, physicsBone, jointPos, stumpDir);
                }
            }

            Poolee poolee = npcRoot != null ? npcRoot.GetComponentInParent<Poolee>() : null;
            // Recorded so OnPooleeDespawn destroys this NPC instead of returning the mangled body
            // to the pool.
            if (poolee != null) _dismemberedPoolees.Add(poolee.Pointer);

            // The host decides the cut; remote copies replay it by bone name.
            if (!fromNetwork)
                FusionBridge.SendSever(npcRoot, muscleName, hitDir, explode, organic);

            Core.Debug($"{(explode ? "Exploded" : "Severed")} {muscleName} ({severedCount} limb piece(s), {skinsTouched} skin(s) stumped incl. LODs)" + (fromNetwork ? " [from network]" : ""));
            return true;
        }

        private static Transform ParentBone(PuppetMaster pm, int muscleIndex, Vector3 jointPos)
        {
            var muscles = pm.muscles;
            // Of the muscle's listed parents, the one whose bone is nearest the joint wins.
            // Invalid indexes and the muscle itself are skipped.
            var parents = muscles[muscleIndex]?.parentIndexes;
            if (parents == null || parents.Length == 0) return null;

            Transform best = null;
            float bestDist = float.MaxValue;
            for (int i = 0; i < parents.Length; i++)
            {
                int pi = parents[i];
                if (pi < 0 || pi >= muscles.Length || pi == muscleIndex) continue;
                Transform t = muscles[pi]?.transform;
                if (t == null) continue;
                float d = (t.position - jointPos).sqrMagnitude;
                if (d < bestDist) { bestDist = d; best = t; }
            }
            return best;
        }

        private static Transform NearestRemainingBone(PuppetMaster pm, int muscleIndex, Vector3 jointPos)
        {
            var muscles = pm.muscles;
            HashSet<int> removed = new HashSet<int>();
            // A depth-first walk over childIndexes collects the severed muscle and everything
            // below it. The Add check stops repeats.
            Stack<int> stack = new Stack<int>();
            stack.Push(muscleIndex);
            while (stack.Count > 0)
            {
                int i = stack.Pop();
                if (i < 0 || i >= muscles.Length || !removed.Add(i)) continue;
                var children = muscles[i]?.childIndexes;
                if (children != null)
                    for (int c = 0; c < children.Length; c++) stack.Push(children[c]);
            }

            Transform best = null;
            float bestDist = float.MaxValue;
            // The nearest bone among the muscles that stay on the body.
            for (int i = 0; i < muscles.Length; i++)
            {
                if (removed.Contains(i)) continue;
                Transform t = muscles[i]?.transform;
                if (t == null) continue;
                float d = (t.position - jointPos).sqrMagnitude;
                if (d < bestDist) { bestDist = d; best = t; }
            }
            return best;
        }

        private static GameObject FindNpcRoot(PuppetMaster pm)
        {
            // The root is the nearest AIBrain ancestor, then a Poolee ancestor, then the
            // PuppetMaster's parent, then the PuppetMaster's own object.
            AIBrain brain = pm.GetComponentInParent<AIBrain>();
            if (brain != null) return brain.gameObject;
            Poolee poolee = pm.GetComponentInParent<Poolee>();
            if (poolee != null) return poolee.gameObject;
            if (pm.transform.parent != null) return pm.transform.parent.gameObject;
            return pm.gameObject;
        }

        /// <summary>
        /// Every skinned mesh on the body, LODs included. Bonelab keeps a LOD1 copy of each NPC that has
        /// its own renderer and its own full bone array, so leaving those out means the arm still shows
        /// at distance. isLodZero marks which of a group is the main one.
        /// </summary>
        private static List<(SkinnedMeshRenderer smr, bool isLodZero)> CollectSkins(GameObject root)
        {
            var result = new List<(SkinnedMeshRenderer, bool)>();
            if (root == null) return result;

            var lod0 = new HashSet<IntPtr>();
            var inLod = new HashSet<IntPtr>();
            // Records, by native pointer, which renderers sit in any LOD group and which sit in
            // LOD 0.
            foreach (LODGroup group in root.GetComponentsInChildren<LODGroup>(true))
            {
                var lods = group.GetLODs();
                if (lods == null) continue;
                for (int li = 0; li < lods.Length; li++)
                {
                    var renderers = lods[li].renderers;
                    if (renderers == null) continue;
                    foreach (Renderer r in renderers)
                    {
                        if (r == null) continue;
                        inLod.Add(r.Pointer);
                        if (li == 0) lod0.Add(r.Pointer);
                    }
                }
            }

            foreach (SkinnedMeshRenderer smr in root.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                if (smr == null || smr.sharedMesh == null) continue;
                // Meshes spawned by earlier cuts carry this prefix and are left out, so limb
                // copies are never split again.
                if (smr.gameObject.name.StartsWith("GorePlus_")) continue;

                // A skin is main if it is in LOD 0 or in no LOD group at all, and only while
                // active and enabled. A renderer listed only in LOD 1 is not main.
                bool isZero = (lod0.Contains(smr.Pointer) || !inLod.Contains(smr.Pointer))
                              && smr.gameObject.activeInHierarchy && smr.enabled;
                result.Add((smr, isZero));
            }
            return result;
        }

        /// <summary>
        /// Every bone that serves the limb being removed: every transform inside the target bone and
        /// the physics bone of this muscle and of all the muscles below it.
        /// </summary>
        private static List<string> CollectSeveredBoneNames(PuppetMaster pm, int muscleIndex)
        {
            var names = new HashSet<string>();

            void AddTree(Transform root)
            {
                // Each tree includes its root and inactive descendants.
                if (root == null) return;
                foreach (Transform t in root.GetComponentsInChildren<Transform>(true))
                    if (t != null) names.Add(t.name);
            }

            var muscles = pm.muscles;
            var chain = new HashSet<int>();
            var stack = new Stack<int>();
            stack.Push(muscleIndex);
            while (stack.Count > 0)
            {
                int i = stack.Pop();
                // The chain set ensures each muscle is visited once, however the child lists
                // overlap.
                if (i < 0 || i >= muscles.Length || !chain.Add(i)) continue;

                Muscle m = muscles[i];
                if (m == null) continue;
                AddTree(m.target);
                AddTree(m.transform);

                var children = m.childIndexes;
                if (children != null)
                    for (int c = 0; c < children.Length; c++) stack.Push(children[c]);
            }

            // Helpers spawned earlier carry this prefix in their names and would otherwise keep getting
            // adopted into every later cut that touches a bone they share.
            names.RemoveWhere(n => n.StartsWith("GorePlus_"));

            // Returns names, not transforms, so LOD skins with their own bone arrays can be
            // matched by name.
            return new List<string>(names);
        }

        private static string FirstBones(SkinnedMeshRenderer smr)
        {
            var bones = smr.bones;
            if (bones == null) return "none";
            var list = new List<string>();
            // Lists at most 40 bone names, for the warning log only.
            for (int i = 0; i < bones.Length && i < 40; i++)
                list.Add(bones[i] != null ? bones[i].name : "null");
            return string.Join(", ", list);
        }

        /// <summary>
        /// Returns true if the skin had any bone in the cut chain. Cut bones are remapped onto a
        /// proxy at the joint under the nearest kept bone, which collapses the limb's vertices to a
        /// point. A skin with no kept bones is simply disabled.
        /// </summary>
        private static bool SplitSkin(
            SkinnedMeshRenderer smr, HashSet<string> chain, Vector3 jointPos,
            Transform physicsBone, HashSet<string> muscleNames, bool makeLimb)
        {
            var bones = smr.bones;
            if (bones == null || bones.Length == 0) return false;

            int n = bones.Length;
            bool[] sev = new bool[n];
            bool any = false;
            for (int i = 0; i < n; i++)
            {
                Transform b = bones[i];
                if (b == null) continue;
                // Only bones whose names are in the chain are marked. A skin that touches none of
                // them is left alone.
                if (chain.Contains(b.name)) { sev[i] = true; any = true; }
            }
            if (!any) return false;

            // Mixamo and similar rigs throw in unrigged helpers (Hip_2, Arm_2, Hand_2...) that no
            // vertex actually weights. Left behind, they sit where the torn-off limb was.
            var adopted = AdoptLimbHelpers(bones, sev, jointPos, muscleNames);
            if (makeLimb && adopted.Count > 0)
                Core.Debug("Also cut helper bones on '" + smr.name + "': " + string.Join(", ", adopted));

            bool hasSevered = false;
            bool hasKept = false;
            Transform severedBone = null;
            Transform keptBone = null;
            float severedBestDist = float.MaxValue;
            float keptBestDist = float.MaxValue;

            // Finds the cut bone nearest the joint, which anchors the limb copy, and the kept bone
            // nearest the joint, which parents the body proxy.
            for (int i = 0; i < n; i++)
            {
                Transform b = bones[i];
                if (b == null) continue;
                float dist = (b.position - jointPos).sqrMagnitude;
                if (sev[i])
                {
                    hasSevered = true;
                    if (dist < severedBestDist) { severedBestDist = dist; severedBone = b; }
                }
                else
                {
                    hasKept = true;
                    if (dist < keptBestDist) { keptBestDist = dist; keptBone = b; }
                }
            }

            if (!hasSevered) return false;
            if (severedBone == null) severedBone = physicsBone;
            // With no kept bone, the copy's body anchor falls back to the root bone or the
            // renderer's own transform.
            if (keptBone == null)
                keptBone = smr.rootBone != null ? smr.rootBone : smr.transform;

            // The copy is built from the original bone array, before the body skin is remapped.
            if (makeLimb) MakeLimbCopy(smr, bones, sev, severedBone, jointPos, physicsBone, keptBone);

            if (hasKept)
            {
                Transform proxy = MakeProxy(keptBone, jointPos);
                Il2CppReferenceArray<Transform> newBones = new Il2CppReferenceArray<Transform>(n);
                // The new array keeps every index, so the mesh's bind poses still line up bone for
                // bone.
                for (int i = 0; i < n; i++) newBones[i] = sev[i] ? proxy : bones[i];
                smr.bones = newBones;
                // For the body skin, its own part is the kept bone and the other part is the loose
                // limb's physics bone.
                MelonCoroutines.Start(StretchGuard(smr, proxy, keptBone, physicsBone, makeLimb));
            }
            else
            {
                // A skin made only of cut bones has nothing left on the body, so it is hidden. Any
                // limb copy of it still shows.
                smr.enabled = false;
            }
            return true;
        }

        /// <summary>
        /// Marks unweighted helper bones that lie inside the cut limb's volume, so they do not stay
        /// behind on the body. It changes sev in place and returns the names it added.
        /// </summary>
        private static List<string> AdoptLimbHelpers(
            Il2CppReferenceArray<Transform> bones, bool[] sev, Vector3 jointPos,
            HashSet<string> muscleNames)
        {
            var added = new List<string>();
            int n = bones.Length;

            Vector3 severedCentroid = Vector3.zero;
            int severedCount = 0;
            float severedReach = 0f;
            for (int i = 0; i < n; i++)
            {
                if (!sev[i] || bones[i] == null) continue;
                Vector3 p = bones[i].position;
                severedCentroid += p;
                severedCount++;
                severedReach = Mathf.Max(severedReach, (p - jointPos).magnitude);
            }
            if (severedCount == 0) return added;

            // The limb direction points from the joint to the centroid of the cut bones.
            Vector3 limbDir = severedCentroid / severedCount - jointPos;
            if (limbDir.sqrMagnitude < 0.0001f) return added;
            limbDir.Normalize();

            List<int> bodyBones = new List<int>();
            for (int i = 0; i < n; i++)
            {
                if (bones[i] == null || !muscleNames.Contains(bones[i].name)) continue;
                bodyBones.Add(i);
            }

            // A long limb (reach over 0.45) allows 0.30 to the side; a short one allows only 0.09.
            float maxSide = severedReach > 0.45f ? 0.30f : 0.09f;

            for (int i = 0; i < n; i++)
            {
                Transform h = bones[i];
                if (sev[i] || h == null) continue;
                if (h.name.StartsWith("GorePlus_") || muscleNames.Contains(h.name)) continue;

                int nearest = -1;
                float best = float.MaxValue;
                foreach (int bi in bodyBones)
                {
                    float d = (bones[bi].position - h.position).sqrMagnitude;
                    if (d < best) { best = d; nearest = bi; }
                }
                // A helper is considered only if its nearest muscle bone is cut, or if the skin
                // has no muscle bones at all.
                if (nearest >= 0 && !sev[nearest]) continue;

                Vector3 rel = h.position - jointPos;
                float along = Vector3.Dot(rel, limbDir);
                // The helper must lie between 2.5 cm past the joint and 5 cm beyond the limb's
                // reach, and within the side limit. For example, with reach 0.5, a helper 0.2
                // along and 0.1 to the side is adopted.
                if (along < 0.025f) continue;
                if (along > severedReach + 0.05f) continue;
                if ((rel - limbDir * along).magnitude > maxSide) continue;

                sev[i] = true;
                added.Add(h.name);
            }
            return added;
        }

        /// <summary>
        /// Some skins carry stray weights on bones that end up following the wrong part, which stretches
        /// the mesh. For a few seconds, any bone that drifts far from its own part and close to the other
        /// one is collapsed onto the proxy instead.
        /// </summary>
        private static IEnumerator StretchGuard(SkinnedMeshRenderer r, Transform proxy, Transform ownPart,
                                                Transform otherPart, bool logIt)
        {
            if (r == null || proxy == null || ownPart == null || otherPart == null) yield break;

            var bones = r.bones;
            int n = bones.Length;
            float[] baseDist = new float[n];
            for (int i = 0; i < n; i++)
            {
                Transform b = bones[i];
                // Proxies and missing bones get -1 and are never checked.
                baseDist[i] = (b == null || b == proxy) ? -1f : (b.position - ownPart.position).magnitude;
            }

            List<string> collapsed = new List<string>();
            // Checks every 0.15 seconds for about 8 seconds, roughly 54 passes.
            for (float t = 0f; t < 8f; t += 0.15f)
            {
                yield return new WaitForSeconds(0.15f);
                if (r == null || proxy == null || ownPart == null || otherPart == null) yield break;

                bool changed = false;
                bones = r.bones;
                for (int i = 0; i < n && i < bones.Length; i++)
                {
                    if (baseDist[i] < 0f) continue;
                    Transform b = bones[i];
                    if (b == null || b == proxy) continue;

                    float own = (b.position - ownPart.position).magnitude;
                    // A bone is collapsed only if it has moved 0.4 further from its own part than
                    // at the start and is now less than half as far from the other part. For
                    // example, with a start distance of 0.2, own at 0.7 and other at 0.3, it
                    // collapses.
                    if (own < baseDist[i] + 0.4f) continue;

                    float other = (b.position - otherPart.position).magnitude;
                    if (other > own * 0.5f) continue;

                    bones[i] = proxy;
                    // Each bone is collapsed once and then ignored.
                    baseDist[i] = -1f;
                    changed = true;
                    collapsed.Add(b.name);
                }
                // The bone array is read fresh each pass and written back only when something
                // changed.
                if (changed) r.bones = bones;
            }

            if (logIt && collapsed.Count > 0)
                Core.Debug($"Stretch guard fixed {collapsed.Count} bone(s) on '{(r != null ? r.name : "?")}': {string.Join(", ", collapsed)}");
        }

        /// <summary>
        /// Duplicates the mesh for the limb so it can keep going as a loose piece. The copy follows the
        /// detached bones and collapses the body bones onto its own end.
        /// </summary>
        private static void MakeLimbCopy(SkinnedMeshRenderer smr, Il2CppReferenceArray<Transform> bones,
            bool[] sev, Transform limbAnchor, Vector3 jointPos, Transform physicsBone, Transform bodyAnchor)
        {
            // The inverse of the body remap: cut bones keep their transforms and every kept bone
            // collapses onto a proxy at the limb's end.
            int n = bones.Length;

            Transform proxy = MakeProxy(limbAnchor, jointPos);
            Il2CppReferenceArray<Transform> limbBones = new Il2CppReferenceArray<Transform>(n);
            for (int i = 0; i < n; i++) limbBones[i] = sev[i] ? bones[i] : proxy;

            GameObject go = new GameObject("GorePlus_Limb");
            // Parenting it under the physics bone makes the copy travel with the loose piece. The
            // GorePlus_ name keeps CollectSkins from ever splitting it.
            go.transform.SetParent(physicsBone, false);

            SkinnedMeshRenderer copy = go.AddComponent<SkinnedMeshRenderer>();
            copy.sharedMesh = smr.sharedMesh;
            // Mesh and materials are shared with the body skin, not duplicated.
            copy.sharedMaterials = smr.sharedMaterials;

            // Rooted on the limb itself, so the copy moves with the loose piece.
            copy.rootBone = limbAnchor;
            copy.bones = limbBones;

            // Bones that still get pulled toward the body are collapsed onto the proxy end.
            MelonCoroutines.Start(StretchGuard(copy, proxy, limbAnchor, bodyAnchor, true));

            // updateWhenOffscreen recomputes the bounds each frame, so the loose piece is not
            // culled by the body's old bounds.
            copy.updateWhenOffscreen = true;
            copy.quality = smr.quality;
            copy.shadowCastingMode = smr.shadowCastingMode;
            copy.receiveShadows = smr.receiveShadows;

            Mesh mesh = smr.sharedMesh;
            // Blend shape weights are copied once, at creation.
            if (mesh != null)
                for (int i = 0; i < mesh.blendShapeCount; i++)
                    copy.SetBlendShapeWeight(i, smr.GetBlendShapeWeight(i));
        }

        private static Transform MakeProxy(Transform parent, Vector3 worldPos)
        {
            GameObject go = new GameObject("GorePlus_Stump");
            Transform t = go.transform;
            // The proxy takes its parent's rotation and sits exactly at the joint.
            t.SetParent(parent, false);
            t.position = worldPos;
            t.rotation = parent.rotation;
            // Scaling to 0.0001 squeezes every vertex weighted to the proxy into almost a single
            // point.
            t.localScale = Vector3.one * 0.0001f;
            return t;
        }

        public static void OnPooleeDespawn(Poolee poolee)
        {
            if (poolee == null) return;
            // Only NPCs recorded by Sever are intercepted, and each only once.
            if (!_dismemberedPoolees.Remove(poolee.Pointer)) return;
            MelonCoroutines.Start(DestroyNextFrame(poolee.gameObject));
        }

        private static IEnumerator DestroyNextFrame(GameObject go)
        {
            // Waits one frame, then destroys the object if it still exists.
            yield return null;
            if (go != null)
            {
                Core.Debug("Destroying dismembered NPC " + go.name + " instead of returning it to the pool");
                Object.Destroy(go);
            }
        }

        /// <summary>
        /// Clears all per-NPC and per-muscle state and the log counter. The shader flag stays set.
        /// </summary>
        public static void OnSceneChanged()
        {
            _severedMuscles.Clear();
            _dismemberedPoolees.Clear();
            _accumulated.Clear();
            _bledOut.Clear();
            _limpMuscles.Clear();
            _limpList.Clear();
            _headWounds.Clear();
            _maimed.Clear();
            _crippled.Clear();
            _puppets.Clear();
            _loggedHits = 0;
        }

        /// <summary>
        /// Every set and map is keyed by the object's native pointer, not by the managed wrapper.
        /// </summary>
        private static readonly HashSet<IntPtr> _severedMuscles = new HashSet<IntPtr>();
        private static readonly HashSet<IntPtr> _dismemberedPoolees = new HashSet<IntPtr>();
        /// <summary>
        /// Running totals of damage below the instant-sever threshold, per muscle. Sever removes a
        /// muscle's entry when it is cut.
        /// </summary>
        private static readonly Dictionary<IntPtr, float> _accumulated = new Dictionary<IntPtr, float>();
        private static readonly Dictionary<IntPtr, BehaviourPuppet> _puppets = new Dictionary<IntPtr, BehaviourPuppet>();
        private static readonly HashSet<IntPtr> _limpMuscles = new HashSet<IntPtr>();
        /// <summary>
        /// How many wounds each head has taken, capped at three by TryHeadWound.
        /// </summary>
        private static readonly Dictionary<IntPtr, int> _headWounds = new Dictionary<IntPtr, int>();
        /// <summary>
        /// NPCs that already have a Weaken coroutine running.
        /// </summary>
        private static readonly HashSet<IntPtr> _maimed = new HashSet<IntPtr>();
        private static readonly HashSet<IntPtr> _crippled = new HashSet<IntPtr>();
        private static readonly HashSet<IntPtr> _bledOut = new HashSet<IntPtr>();
        private static int _loggedHits;
        private static bool _litGrabbed;
    }
}
