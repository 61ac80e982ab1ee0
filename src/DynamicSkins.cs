/*
 * Keeps extra part prefabs per skin name token and attaches them to a model after that skin is
 * applied. AddSkinDef and AddModification register the data, and SkinDefApply wraps SkinDef.Apply
 * as a hook that receives the original call as orig. After the original has run, it destroys the
 * parts it attached to that model before. If the skin is registered and has modifications, it
 * instantiates each prefab under the model bone of the matching name and gives it a DynamicBone
 * built from its data. Parts are tracked per model object, so the next apply of any skin removes
 * them, and failures are logged rather than thrown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;
using RoR2;
using UnityEngine;

namespace RuneFoxMods.DynamicSkins
{
    public class DynamicSkinManager
    {
        /// <summary>
        /// Must be set before a failure reaches the catch block in SkinDefApply, which logs through
        /// it.
        /// </summary>
        public ManualLogSource InstanceLogger;

        /// <summary>
        /// Keyed by the skin's nameToken, not by the SkinDef, so every registered SkinDef with the
        /// same token gets the same parts.
        /// </summary>
        private readonly Dictionary<string, List<Modification>> modificationsBySkinNameToken = new Dictionary<string, List<Modification>>();
        private readonly List<SkinDef> skinDefs = new List<SkinDef>();
        /// <summary>
        /// Holds the parts attached by the latest apply on each model, so that the next apply can
        /// destroy them.
        /// </summary>
        private readonly Dictionary<GameObject, List<GameObject>> partsByModel = new Dictionary<GameObject, List<GameObject>>();

        /// <summary>
        /// The first call for a token creates its list and later calls append to it, so adding the
        /// same modification twice attaches it twice.
        /// </summary>
        public void AddModification(string skinNameToken, int index, Modification modification)
        {
            modificationsBySkinNameToken.TryAdd(skinNameToken, new List<Modification>());
            modificationsBySkinNameToken[skinNameToken].Add(modification);
        }

        public void AddSkinDef(SkinDef skinDef)
        {
            skinDefs.Add(skinDef);
        }

        public void SkinDefApply(Action<SkinDef, GameObject> orig, SkinDef self, GameObject modelObject)
        {
            // The original runs first and outside the try, so its own exceptions pass through;
            // only the attaching step is caught.
            orig(self, modelObject);

            try
            {
                // Old parts are removed before the skin check, so switching to any skin,
                // registered or not, takes them off. For example, after the registered skin,
                // applying the default skin destroys its part and adds nothing.
                if (partsByModel.Remove(modelObject, out List<GameObject> oldParts))
                {
                    oldParts.ForEach(UnityEngine.Object.Destroy);
                }

                if (!skinDefs.Contains(self) || !modificationsBySkinNameToken.TryGetValue(self.nameToken, out List<Modification> modifications))
                {
                    return;
                }

                // Collected once, before any part is instantiated, so the transforms of new parts
                // are never used as parents for later modifications.
                Transform[] bones = modelObject.GetComponentsInChildren<Transform>(true);
                List<GameObject> parts = new List<GameObject>();
                foreach (Modification modification in modifications)
                {
                    // First throws InvalidOperationException when no transform under the model has
                    // the parent name; the catch below logs it.
                    GameObject part = UnityEngine.Object.Instantiate(modification.prefab, bones.First(bone => bone.name == modification.parentName));
                    parts.Add(part);
                    ApplyDynamicBone(part, modification.dynamicBoneData);
                }
                // Recorded only after every modification has been attached.
                partsByModel[modelObject] = parts;
            }
            catch (Exception ex)
            {
                InstanceLogger.LogWarning($"Failed to apply the modifications of \"{self.nameToken}\" to \"{modelObject.name}\"");
                InstanceLogger.LogError(ex);
            }
        }

        /// <summary>
        /// Copies the settings onto a new DynamicBone. The root and the exclusions are found by
        /// name among the part's own transforms, the part itself included, and First throws when a
        /// name is missing.
        /// </summary>
        private static void ApplyDynamicBone(GameObject part, DynamicBoneData data)
        {
            Transform[] partBones = part.GetComponentsInChildren<Transform>(true);
            DynamicBone dynamicBone = part.AddComponent<DynamicBone>();
            dynamicBone.m_Root = partBones.First(bone => bone.name == data.m_Root);
            dynamicBone.m_Damping = data.m_Damping;
            dynamicBone.m_DampingDistrib = data.m_DampingDistrib;
            dynamicBone.m_Elasticity = data.m_Elasticity;
            dynamicBone.m_ElasticityDistrib = data.m_ElasticityDistrib;
            dynamicBone.m_Stiffness = data.m_Stiffness;
            dynamicBone.m_StiffnessDistrib = data.m_StiffnessDistrib;
            dynamicBone.m_Inert = data.m_Inert;
            dynamicBone.m_InertDistrib = data.m_InertDistrib;
            dynamicBone.m_Radius = data.m_Radius;
            dynamicBone.m_RadiusDistrib = data.m_RadiusDistrib;
            dynamicBone.m_EndLength = data.m_EndLength;
            dynamicBone.m_EndOffset = data.m_EndOffset;
            dynamicBone.m_Gravity = data.m_Gravity;
            dynamicBone.m_Force = data.m_Force;
            dynamicBone.m_Exclusions = data.m_Exclusions.Select(exclusion => partBones.First(bone => bone.name == exclusion)).ToList();
            dynamicBone.m_FreezeAxis = data.m_FreezeAxis;
        }
    }

    /// <summary>
    /// Loads its prefab from the asset bundle when constructed; dynamicBoneData is a public field
    /// that is set afterwards.
    /// </summary>
    public class Modification
    {
        public DynamicBoneData dynamicBoneData;

        internal readonly GameObject prefab;
        internal readonly string parentName;

        public Modification(string prefabPath, string parentName, string bodyName, string skinNameToken, int skinIndex, bool affectsbasemodel, AssetBundle assetBundle)
        {
            prefab = assetBundle.LoadAsset<GameObject>(prefabPath);
            this.parentName = parentName;
        }
    }

    /// <summary>
    /// The root and exclusions are names of transforms inside the part, resolved in
    /// ApplyDynamicBone.
    /// </summary>
    public record DynamicBoneData(string m_Root, float m_Damping, AnimationCurve m_DampingDistrib, float m_Elasticity, AnimationCurve m_ElasticityDistrib, float m_Stiffness, AnimationCurve m_StiffnessDistrib, float m_Inert, AnimationCurve m_InertDistrib, float m_Radius, AnimationCurve m_RadiusDistrib, float m_EndLength, Vector3 m_EndOffset, Vector3 m_Gravity, Vector3 m_Force, List<DynamicBoneColliderData> m_Colliders, List<string> m_Exclusions, DynamicBone.FreezeAxis m_FreezeAxis);

    public class DynamicBoneColliderData
    {
    }
}
