/*
 * Builds a bare Bandit2Body with one default skin, adds the plug-in, then hands the body to the
 * catalog and fires availability, in the order the game would. Main then prints each skin's
 * localized name and applies the second skin, which it expects the plug-in to have added. It then
 * lists every renderer's mesh and material and each wobble bone, and switches back to the default
 * skin to count the wobble parts left.
 */
using System;
using RoR2;
using UnityEngine;

namespace DoomBanditMod.Example
{
    public static class Program
    {
        public static GameObject BuildBandit2Body()
        {
            GameObject body = new GameObject { name = "Bandit2Body" };
            GameObject model = new GameObject { name = "mdlBandit2" };
            model.transform.SetParent(body.transform);
            body.AddComponent<ModelLocator>().modelTransform = model.transform;
            // The eight renderers sit under the model in index order, which is the order
            // GetComponentsInChildren returns them in.
            for (int index = 0; index < 8; index++)
            {
                GameObject part = new GameObject { name = "Bandit2Part" + index };
                part.transform.SetParent(model.transform);
                part.AddComponent<SkinnedMeshRenderer>();
            }
            // Added after the parts, so it is the model's ninth child; the wobble part is expected
            // to hang from it.
            new GameObject { name = "chest" }.transform.SetParent(model.transform);
            model.AddComponent<ModelSkinController>().skins = new SkinDef[] { new SkinDef { name = "skinBandit2Default", nameToken = "BANDIT2_DEFAULT_SKIN_NAME", rootObject = model, rendererInfos = new CharacterModel.RendererInfo[0], meshReplacements = new SkinDef.MeshReplacement[0] } };
            return body;
        }

        public static void Main()
        {
            GameObject body = BuildBandit2Body();
            new GameObject { name = "BepInEx_Manager" }.AddComponent<DoomBanditModPlugin>();
            // SetBodyPrefabs must come first, because it builds BodyCatalog.skins from the body's
            // ModelSkinController; MakeAvailable then runs the callbacks registered before it.
            BodyCatalog.SetBodyPrefabs(new GameObject[] { body });
            BodyCatalog.availability.MakeAvailable();
            Language language = new Language();
            language.LoadStrings();

            SkinDef[] skins = BodyCatalog.skins[0];
            GameObject model = skins[0].rootObject;
            foreach (SkinDef skin in skins)
            {
                Console.WriteLine($"Bandit2Body skin {skin.name}: \"{language.GetLocalizedStringByToken(skin.nameToken)}\"");
            }
            skins[1].Apply(model);
            foreach (SkinnedMeshRenderer renderer in model.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                Console.WriteLine($"{renderer.name}: mesh {renderer.sharedMesh?.name ?? "none"}, material {renderer.sharedMaterial?.name ?? "none"} {renderer.sharedMaterial?.shader.name}");
            }
            foreach (DynamicBone dynamicBone in model.GetComponentsInChildren<DynamicBone>(true))
            {
                Console.WriteLine($"{dynamicBone.name} on {dynamicBone.transform.parent.name}: root {dynamicBone.m_Root.name}, damping {dynamicBone.m_Damping}, elasticity {dynamicBone.m_Elasticity}, stiffness {dynamicBone.m_Stiffness}");
            }
            skins[0].Apply(model);
            Console.WriteLine($"Wearing {skins[0].name}: {model.GetComponentsInChildren<DynamicBone>(true).Length} wobble parts");
        }
    }
}
