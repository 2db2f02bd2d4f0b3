// Stand-in for the game's spawnable humanoid NPC (game content): an AI root with pool and entity
// parts, a puppet of 16 muscles on box-collider ragdoll bones under it, and a skinned body with a LOD1 copy.
using System.Collections.Generic;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppSLZ.Marrow.AI;
using Il2CppSLZ.Marrow.Interaction;
using Il2CppSLZ.Marrow.Pool;
using Il2CppSLZ.Marrow.PuppetMasta;
using UnityEngine;
using Group = Il2CppSLZ.Marrow.PuppetMasta.Muscle.Group;

namespace Il2CppSLZ.Marrow
{
    public static class Npc
    {
        public const float LimbHp = 4f, HitPoints = 10f;

        // Name, group, parent muscle, position in the NPC's space (facing +Z, its left at -X),
        // reach of its box from the bone, and the box's thickness.
        private static readonly (string name, Group group, int parent, Vector3 pos, Vector3 reach, float thick)[] Bones =
        {
            ("Root_M", Group.Spine, -1, new Vector3(0f, 1f, 0f), new Vector3(0f, 0.15f, 0f), 0.3f),
            ("Spine_M", Group.Spine, 0, new Vector3(0f, 1.15f, 0f), new Vector3(0f, 0.17f, 0f), 0.3f),
            ("Chest_M", Group.Spine, 1, new Vector3(0f, 1.32f, 0f), new Vector3(0f, 0.2f, 0f), 0.34f),
            ("Head_M", Group.Head, 2, new Vector3(0f, 1.6f, 0f), new Vector3(0f, 0.24f, 0f), 0.2f),
            ("Shoulder_L", Group.Arm, 2, new Vector3(-0.18f, 1.45f, 0f), new Vector3(-0.28f, 0f, 0f), 0.1f),
            ("Elbow_L", Group.Arm, 4, new Vector3(-0.46f, 1.45f, 0f), new Vector3(-0.26f, 0f, 0f), 0.09f),
            ("Wrist_L", Group.Hand, 5, new Vector3(-0.72f, 1.45f, 0f), new Vector3(-0.16f, 0f, 0f), 0.08f),
            ("Shoulder_R", Group.Arm, 2, new Vector3(0.18f, 1.45f, 0f), new Vector3(0.28f, 0f, 0f), 0.1f),
            ("Elbow_R", Group.Arm, 7, new Vector3(0.46f, 1.45f, 0f), new Vector3(0.26f, 0f, 0f), 0.09f),
            ("Wrist_R", Group.Hand, 8, new Vector3(0.72f, 1.45f, 0f), new Vector3(0.16f, 0f, 0f), 0.08f),
            ("Hip_L", Group.Leg, 0, new Vector3(-0.1f, 0.95f, 0f), new Vector3(0f, -0.43f, 0f), 0.15f),
            ("Knee_L", Group.Leg, 10, new Vector3(-0.1f, 0.52f, 0f), new Vector3(0f, -0.44f, 0f), 0.12f),
            ("Ankle_L", Group.Foot, 11, new Vector3(-0.1f, 0.08f, 0f), new Vector3(0f, -0.08f, 0f), 0.12f),
            ("Hip_R", Group.Leg, 0, new Vector3(0.1f, 0.95f, 0f), new Vector3(0f, -0.43f, 0f), 0.15f),
            ("Knee_R", Group.Leg, 13, new Vector3(0.1f, 0.52f, 0f), new Vector3(0f, -0.44f, 0f), 0.12f),
            ("Ankle_R", Group.Foot, 14, new Vector3(0.1f, 0.08f, 0f), new Vector3(0f, -0.08f, 0f), 0.12f),
        };

        public static GameObject Spawn(string name, Vector3 position, Quaternion rotation)
        {
            var root = new GameObject(name);
            root.transform.position = position;
            root.transform.rotation = rotation;
            root.AddComponent<AIBrain>();
            root.AddComponent<Poolee>();
            root.AddComponent<MarrowEntity>();

            var rig = new GameObject("PuppetMaster");
            rig.transform.SetParent(root.transform, false);
            var pm = rig.AddComponent<PuppetMaster>();
            var puppet = rig.AddComponent<BehaviourPuppet>();
            puppet.puppetMaster = pm;
            var health = rig.AddComponent<SubBehaviourHealth>();
            health.behaviour = puppet;
            health.maxAppendageHp = LimbHp;
            health.maxHitPoints = health.curr_Health = HitPoints;

            var muscles = new Muscle[Bones.Length];
            var children = new List<int>[Bones.Length];
            for (int i = 0; i < Bones.Length; i++)
            {
                var b = Bones[i];
                children[i] = new List<int>();
                var bone = new GameObject(b.name);
                Transform parent = b.parent < 0 ? rig.transform : muscles[b.parent].transform;
                bone.transform.SetParent(parent, false);
                bone.transform.localPosition = b.parent < 0 ? b.pos : b.pos - Bones[b.parent].pos;

                var box = bone.AddComponent<BoxCollider>();
                box.center = b.reach * 0.5f;
                box.size = new Vector3(Mathf.Max(Mathf.Abs(b.reach.x), b.thick), Mathf.Max(Mathf.Abs(b.reach.y), b.thick),
                    Mathf.Max(Mathf.Abs(b.reach.z), b.thick * 0.7f));
                bone.AddComponent<Rigidbody>();
                // The joint keeps ConfigurableJoint's defaults (every motion free, no limits and
                // no drives), so nothing holds a bone to a pose or limits how it turns about its
                // parent.
                var joint = bone.AddComponent<ConfigurableJoint>();
                if (b.parent >= 0)
                {
                    joint.connectedBody = muscles[b.parent].transform.GetComponent<Rigidbody>();
                    children[b.parent].Add(i);
                }

                muscles[i] = new Muscle
                {
                    name = b.name,
                    transform = bone.transform,
                    target = bone.transform,
                    props = new Muscle.Props { group = b.group },
                    parentIndexes = b.parent < 0 ? new int[0] : new[] { b.parent },
                };
                muscles[i].marrowJoint._configurableJoint = joint;
            }
            for (int i = 0; i < muscles.Length; i++) muscles[i].childIndexes = children[i].ToArray();
            pm.muscles = muscles;

            // A rig helper that no vertex is weighted to: it lies along the left upper arm but hangs under the chest.
            var helper = new GameObject("Arm_2_L");
            helper.transform.SetParent(muscles[2].transform, false);
            helper.transform.position = root.transform.TransformPoint(new Vector3(-0.3f, 1.45f, 0f));

            var bones = new List<Transform>();
            foreach (Muscle m in muscles) bones.Add(m.transform);
            bones.Add(helper.transform);
            var skin = new Material(Shader.Find("Universal Render Pipeline/Lit")) { name = "NPC_Skin" };
            SkinnedMeshRenderer body = Skin(root, "Body", bones, skin), lod1 = Skin(root, "Body_LOD1", bones, skin);
            root.AddComponent<LODGroup>().SetLODs(new[] { new LOD(0.4f, new Renderer[] { body }), new LOD(0.05f, new Renderer[] { lod1 }) });
            return root;
        }

        private static SkinnedMeshRenderer Skin(GameObject root, string name, List<Transform> bones, Material material)
        {
            var go = new GameObject(name);
            go.transform.SetParent(root.transform, false);
            var smr = go.AddComponent<SkinnedMeshRenderer>();
            var verts = new Vector3[bones.Count];
            for (int i = 0; i < verts.Length; i++) verts[i] = root.transform.InverseTransformPoint(bones[i].position);
            // The mesh has one vertex per bone and no triangles, bone weights or bind poses, so it
            // draws nothing; its only use is bounds that span the bones.
            smr.sharedMesh = new Mesh { name = name, vertices = verts };
            smr.sharedMesh.RecalculateBounds();
            smr.sharedMaterial = material;
            smr.bones = new Il2CppReferenceArray<Transform>(bones.ToArray());
            smr.rootBone = bones[0];
            return smr;
        }
    }
}
