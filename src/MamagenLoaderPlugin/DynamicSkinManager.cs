/*
 * Keeps, per skin name token, the parts to hang on bones, and runs as a hook around SkinDef.Apply.
 * After the game's Apply it destroys the parts it added to that model before. Then, for a skin
 * registered with AddSkinDef that has modifications under its token, it instantiates each prefab
 * under the bone of the given name and adds a DynamicBone where data is given. The new parts are
 * remembered per model so the next apply can take them off.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;
using RoR2;
using UnityEngine;
using Object = UnityEngine.Object;

namespace RuneFoxMods.DynamicSkins
{
    // Hangs each added skin's modifications on a model when the skin is applied to it, and takes them off again.
    public class DynamicSkinManager
    {
        /// <summary>
        /// Written to only when a part cannot be placed, so it must be set before that can happen.
        /// </summary>
        public ManualLogSource InstanceLogger;

        private readonly HashSet<SkinDef> skinDefs = new HashSet<SkinDef>();

        /// <summary>
        /// Keyed by token, then bone index: adding a second modification with the same token and
        /// index replaces the first.
        /// </summary>
        private readonly Dictionary<string, Dictionary<int, Modification>> modificationsByToken = new Dictionary<string, Dictionary<int, Modification>>();

        private readonly Dictionary<GameObject, List<GameObject>> partsByModel = new Dictionary<GameObject, List<GameObject>>();

        public void AddSkinDef(SkinDef skinDef)
        {
            skinDefs.Add(skinDef);
        }

        public void AddModification(string skinNameToken, int boneIndex, Modification modification)
        {
            if (!modificationsByToken.TryGetValue(skinNameToken, out var modifications))
            {
                modificationsByToken[skinNameToken] = modifications = new Dictionary<int, Modification>();
            }
            modifications[boneIndex] = modification;
        }

        public void SkinDefApply(Action<SkinDef, GameObject> orig, SkinDef self, GameObject modelObject)
        {
            // The game's Apply runs first, so the skin's materials, meshes and activations are in
            // place before any parts are added.
            orig(self, modelObject);

            // Old parts go on every apply, also for a skin without modifications, so switching
            // back to such a skin leaves the model without them.
            if (partsByModel.Remove(modelObject, out var oldParts))
            {
                oldParts.ForEach(Object.Destroy);
            }
            if (!skinDefs.Contains(self) || !modificationsByToken.TryGetValue(self.nameToken, out var modifications))
            {
                return;
            }

            // Bones are matched by name, first match in hierarchy order, with inactive ones
            // included.
            var bones = modelObject.GetComponentsInChildren<Transform>(true);
            var parts = new List<GameObject>();
            foreach (var modification in modifications.Values)
            {
                var parent = Array.Find(bones, bone => bone.name == modification.parentName);
                // A missing bone, or a prefab that LoadAsset did not find in the asset bundle,
                // skips only this modification; the rest are still added.
                if (!parent || !modification.prefab)
                {
                    InstanceLogger.LogWarning("Failed to add \"" + modification.prefabPath + "\" of \"" + self.name + "\" under \"" + modification.parentName + "\"");
                    continue;
                }
                var part = Object.Instantiate(modification.prefab, parent);
                // Drops the "(Clone)" suffix that Unity's Instantiate adds.
                part.name = modification.prefab.name;
                if (modification.dynamicBoneData != null)
                {
                    AddDynamicBone(part, modification.dynamicBoneData);
                }
                parts.Add(part);
            }
            partsByModel[modelObject] = parts;
        }

        private static void AddDynamicBone(GameObject part, DynamicBoneData data)
        {
            var transforms = part.GetComponentsInChildren<Transform>(true);
            var dynamicBone = part.AddComponent<DynamicBone>();
            dynamicBone.m_Root = Array.Find(transforms, t => t.name == data.rootName);
            dynamicBone.m_Damping = data.damping;
            dynamicBone.m_DampingDistrib = data.dampingDistrib;
            dynamicBone.m_Elasticity = data.elasticity;
            dynamicBone.m_ElasticityDistrib = data.elasticityDistrib;
            dynamicBone.m_Stiffness = data.stiffness;
            dynamicBone.m_StiffnessDistrib = data.stiffnessDistrib;
            dynamicBone.m_Inert = data.inert;
            dynamicBone.m_InertDistrib = data.inertDistrib;
            dynamicBone.m_Radius = data.radius;
            dynamicBone.m_RadiusDistrib = data.radiusDistrib;
            dynamicBone.m_EndLength = data.endLength;
            dynamicBone.m_EndOffset = data.endOffset;
            dynamicBone.m_Gravity = data.gravity;
            dynamicBone.m_Force = data.force;
            dynamicBone.m_Exclusions = transforms.Where(t => data.exclusions.Contains(t.name)).ToList();
            dynamicBone.m_FreezeAxis = data.freezeAxis;
        }
    }
}
