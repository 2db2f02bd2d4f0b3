// Stand-in for the game's code (Il2CppSLZ.Marrow): health, the puppet and its muscles, attacks, the
// pool and entities, with just the parts the mod touches. No AI and no physics.
using System;
using System.Runtime.CompilerServices;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppSLZ.Marrow.Combat;
using Il2CppSLZ.Marrow.Data;
using UnityEngine;

namespace Il2CppSLZ.Marrow
{
    public class MarrowJoint : Il2CppObjectBase
    {
        public ConfigurableJoint _configurableJoint;
    }
}

namespace Il2CppSLZ.Marrow.Data
{
    public enum AttackType { None, Piercing, Blunt, Blade, Sawing }
}

namespace Il2CppSLZ.Marrow.Combat
{
    public class Attack : Il2CppObjectBase
    {
        public float damage;
        public AttackType attackType;
        public Vector3 origin, direction, normal;
        public Collider collider;
    }
}

namespace Il2CppSLZ.Marrow.AI
{
    public class AIBrain : MonoBehaviour { }
}

namespace Il2CppSLZ.Marrow.Interaction
{
    public class MarrowEntity : MonoBehaviour { }
}

namespace Il2CppSLZ.Marrow.Pool
{
    public class Poolee : MonoBehaviour
    {
        /// <summary>The pool takes the object back: it goes inactive, to be spawned again later.</summary>
        public void Despawn()
        {
            gameObject.SetActive(false);
            OnDespawnEvent();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnDespawnEvent() { }
    }
}

namespace Il2CppSLZ.Marrow.PuppetMasta
{
    public enum MuscleRemoveMode { Sever, Explode, Numb }

    public class Muscle : Il2CppObjectBase
    {
        public enum Group { Spine, Head, Arm, Hand, Leg, Foot }

        public class Props
        {
            public Group group;
            public float muscleWeight = 1f, muscleDamper = 1f;
        }

        public struct State
        {
            public float muscleWeightMlp, muscleDamperMlp;
        }

        public string name;
        public Transform transform, target;
        public Props props = new Props();
        public State state = new State { muscleWeightMlp = 1f, muscleDamperMlp = 1f };
        public int[] childIndexes = new int[0], parentIndexes = new int[0];
        public MarrowJoint marrowJoint = new MarrowJoint();
    }

    public class PuppetMaster : MonoBehaviour
    {
        public Muscle[] muscles = new Muscle[0];
        public float muscleWeight = 1f;
        public bool isDead { get; internal set; }

        /// <summary>Frees the joint's muscle from the body: its joint goes, and its bone, with those below it, comes loose.</summary>
        public void RemoveMuscleRecursive(ConfigurableJoint joint, bool attachTarget, bool blockTargetAnimation, MuscleRemoveMode removeMode)
        {
            Muscle m = Array.Find(muscles, x => x.marrowJoint._configurableJoint == joint && joint != null)
                ?? throw new ArgumentException("The joint is no muscle's of this puppet.");
            m.transform.SetParent(null, true);
            KillJoint(joint);
        }

        public void KillJoint(ConfigurableJoint joint) => Destroy(joint);
    }

    public class BehaviourPuppet : MonoBehaviour
    {
        public enum State { Puppet, Unpinned }

        public PuppetMaster puppetMaster;
        public float unpinnedMuscleWeightMlp = 0.3f;
        public State state;
        public void Unpin() => state = State.Unpinned;
    }

    public class SubBehaviourHealth : MonoBehaviour
    {
        public BehaviourPuppet behaviour;
        public float maxAppendageHp, maxHitPoints, curr_Health;
        public bool isOrganic = true;

        public void Kill()
        {
            curr_Health = 0f;
            behaviour.puppetMaster.isDead = true;
        }

        /// <summary>Lowers the hit points by the attack's damage and kills at zero.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void TakeDamage(int m, Attack attack)
        {
            if (behaviour.puppetMaster.isDead) return;
            curr_Health -= attack.damage;
            if (curr_Health <= 0f) Kill();
        }
    }
}
