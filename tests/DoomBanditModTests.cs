/*
 * A shared fixture builds one body and adds the plug-in. It records the body's skins before the
 * catalog is set, then sets the catalog and fires availability once for all tests. The tests check
 * the skin list before availability, the language string, the skin's materials, renderers and
 * meshes, the wobble part that comes and goes with the skin, and the warnings logged for broken
 * bodies. All tests share the static BodyCatalog, so the failure test puts the fixture body back
 * at the end.
 */
using System;
using System.IO;
using DoomBanditMod.Example;
using RoR2;
using UnityEngine;
using Xunit;

namespace DoomBanditMod.Tests
{
    public class Host
    {
        public readonly GameObject Body = Program.BuildBandit2Body();
        public readonly SkinDef[] SkinsBeforeBodyCatalog;

        public Host()
        {
            new GameObject().AddComponent<DoomBanditModPlugin>();
            // Read after the plug-in is added but before SetBodyPrefabs and MakeAvailable, so it
            // shows what the body holds before the catalog is ready.
            SkinsBeforeBodyCatalog = Body.GetComponentsInChildren<ModelSkinController>(true)[0].skins;
            BodyCatalog.SetBodyPrefabs(new GameObject[] { Body });
            BodyCatalog.availability.MakeAvailable();
        }
    }

    public class DoomBanditModTests : IClassFixture<Host>
    {
        private readonly Host host;

        public DoomBanditModTests(Host host)
        {
            this.host = host;
        }

        [Fact]
        public void StartWaitsForTheBodyCatalog()
        {
            // Only the default skin may be present at this point.
            Assert.Single(host.SkinsBeforeBodyCatalog);
        }

        [Fact]
        public void LanguageNamesTheSkin()
        {
            Language language = new Language();
            language.LoadStrings();
            Assert.Equal("DoomGuy", language.GetLocalizedStringByToken("TALMERIO_SKIN_DOOMGUYDEF_NAME"));
        }

        [Fact]
        public void DoomMaterialGetsTheGameShader()
        {
            // Every renderer entry of the added skin must carry a material named DoomMAT with the
            // game's standard shader.
            Assert.All(BodyCatalog.skins[0][1].rendererInfos, rendererInfo => Assert.Equal(("DoomMAT", "RoR2/Base/Shaders/HGStandard.shader"), (rendererInfo.defaultMaterial.name, rendererInfo.defaultMaterial.shader.name)));
        }

        [Fact]
        public void SkinIsAddedToBandit2Body()
        {
            SkinDef[] skins = host.Body.GetComponentsInChildren<ModelSkinController>(true)[0].skins;
            Renderer[] renderers = host.Body.GetComponentsInChildren<Renderer>(true);
            SkinDef skin = skins[1];
            // The controller's array and the catalog's entry must be the same object.
            Assert.Same(skins, BodyCatalog.skins[0]);
            Assert.Equal(("DoomGuyDef", "TALMERIO_SKIN_DOOMGUYDEF_NAME", "DoomGuyDefIcon", skins[0]), (skin.name, skin.nameToken, skin.icon.name, Assert.Single(skin.baseSkins)));
            // GetComponentsInChildren walks the body's children in order, so indices 2, 4 and 7
            // are Bandit2Part2, Bandit2Part4 and Bandit2Part7.
            Assert.Equal(new Renderer[] { renderers[2], renderers[4], renderers[7] }, Array.ConvertAll(skin.rendererInfos, rendererInfo => rendererInfo.renderer));
            // One replacement per renderer, eight in all; only the three meshes named are
            // replaced, and the rest have no mesh.
            Assert.Equal(new string[] { null, null, "DoomGuyMesh", null, "DoomGunMesh", null, null, "BanditPistolMesh" }, Array.ConvertAll(skin.meshReplacements, meshReplacement => meshReplacement.mesh?.name));
        }

        [Fact]
        public void WobblePartIsWornWithTheSkinOnly()
        {
            SkinDef[] skins = BodyCatalog.skins[0];
            // rootObject of the added skin is the model, so applying it attaches the wobble part
            // under the model's chest bone.
            skins[1].Apply(skins[1].rootObject);
            DynamicBone dynamicBone = Assert.Single(host.Body.GetComponentsInChildren<DynamicBone>(true));
            Assert.Equal(("chest", "Wobble1", 0.091f, 0.035f, 0.879f, DynamicBone.FreezeAxis.None), (dynamicBone.transform.parent.name, dynamicBone.m_Root.name, dynamicBone.m_Damping, dynamicBone.m_Elasticity, dynamicBone.m_Stiffness, dynamicBone.m_FreezeAxis));
            Assert.Equal("DoomMAT", skins[1].rendererInfos[0].renderer.sharedMaterial.name);
            // Switching back to the default skin must take the wobble part off the hierarchy.
            skins[0].Apply(skins[1].rootObject);
            Assert.Empty(host.Body.GetComponentsInChildren<DynamicBone>(true));
        }

        [Fact]
        public void FailuresAreLoggedAsWarnings()
        {
            GameObject broken = Program.BuildBandit2Body();
            ModelSkinController modelSkinController = broken.GetComponentsInChildren<ModelSkinController>(true)[0];
            modelSkinController.skins = new SkinDef[0];
            TextWriter standardOutput = Console.Out;
            StringWriter console = new StringWriter();
            // Captured because the log source writes its warnings and errors to the console.
            Console.SetOut(console);
            // A new empty GameObject has no bone to attach the part to, which should produce the
            // "Failed to apply" warning.
            BodyCatalog.skins[0][1].Apply(new GameObject());
            foreach (GameObject body in new GameObject[] { new GameObject(), new GameObject { name = "Bandit2Body" }, broken })
            {
                BodyCatalog.SetBodyPrefabs(new GameObject[] { body });
                // Each MakeAvailable runs every callback registered so far against the body just
                // set.
                BodyCatalog.availability.MakeAvailable();
            }
            // Destroying the controller makes it test false, and availability fires again on the
            // last body.
            UnityEngine.Object.Destroy(modelSkinController);
            BodyCatalog.availability.MakeAvailable();
            Console.SetOut(standardOutput);
            // Restores the fixture body so tests running later read its skins from the catalog
            // again.
            BodyCatalog.SetBodyPrefabs(new GameObject[] { host.Body });
            // The pattern requires these messages to appear in this order in the captured output.
            Assert.Matches("(?s)Failed to apply.*doesn't exist.*\"ModelLocator\".*Field causing issue: Base Skins.*\"ModelSkinController\"", console.ToString());
        }
    }
}
