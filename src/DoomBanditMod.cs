/*
 * Adds a custom skin to the Bandit2Body character as a BepInEx plugin. Start records the instance,
 * hooks SkinDef.Apply, loads an embedded asset bundle, defers skin creation until BodyCatalog is
 * available, hooks language loading for the skin's name token, points the bundle's material at the
 * game's HGStandard shader, and registers a wobble bone modification. Once the catalog is ready,
 * an event handler is subscribed first; SkinDef.Awake is then suppressed while the SkinDef is
 * built and appended to the body's skins. The event then hands the new SkinDef to the
 * DynamicSkinManager. The bundle must load before ReplaceShaders and AfterStart, because both read
 * assetBundle.
 */
using BepInEx;
using RuneFoxMods.DynamicSkins;
using MonoMod.RuntimeDetour;
using MonoMod.RuntimeDetour.HookGen;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Rendering;
using System.Reflection;
using RoR2;
using RoR2.ContentManagement;
using BepInEx.Logging;

namespace DoomBanditMod
{
    [BepInPlugin("com.TalmeRio.DoomBanditMod", "DoomBanditMod", "1.0.0")]
    public class DoomBanditModPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Set at the start of Start; until then InstanceLogger yields null.
        /// </summary>
        internal static DoomBanditModPlugin Instance
        {
            get;
            private set;
        }
        internal static ManualLogSource InstanceLogger
        {
            get
            {
                return Instance?.Logger;
            }
        }

        /// <summary>
        /// Holds every material whose shader ReplaceShaders swapped, keeping references to them for
        /// the plugin's lifetime.
        /// </summary>
        private static readonly List<Material> materialsWithRoRShader = new List<Material>();
        /// <summary>
        /// Both are static and created when the class loads, so the extension's methods can reach
        /// the manager without any setup order of their own.
        /// </summary>
        private static DynamicSkinExtension _DynamicSkinExtension = new DynamicSkinExtension();
        private static DynamicSkinManager _DynamicSkinManager = new DynamicSkinManager();

        public delegate void VoidDelegate();
        
        private static AssetBundle assetBundle;

        /// <summary>
        /// Each of these chains gets the matching extension handler appended by its wrapper method
        /// just before it is invoked.
        /// </summary>
        private static VoidDelegate BeforeStartDelegate;
        private static VoidDelegate AfterStartDelegate;
        private static VoidDelegate BeforeBodyCatalogDelegate;
        private static VoidDelegate AfterBodyCatalogDelegate;


        /// <summary>
        /// Carries the label of the skin field whose setup threw as its message, with the real
        /// error as its inner exception.
        /// </summary>
        private class FieldException : Exception
        {
            public FieldException(string message, Exception innerException) : base(message, innerException)
            {

            }
        }
        /// <summary>
        /// Connects the DoomGuyDef skin to the DynamicSkinManager through the four plugin phases;
        /// AfterBodyCatalogInit is empty.
        /// </summary>
        public class DynamicSkinExtension
        {
            private Modification DoomGuyDefWobblePrefabModification;
            /// <summary>
            /// Runs from Start after Instance is set, so Instance.Logger is available here.
            /// </summary>
            internal void BeforeStart()
            {
                _DynamicSkinManager.InstanceLogger = Instance.Logger;

                // Hook on SkinDef Apply
                new Hook(typeof(SkinDef).GetMethod(nameof(SkinDef.Apply)), new Action<Action<SkinDef, GameObject>, SkinDef, GameObject>(_DynamicSkinManager.SkinDefApply)).Apply();
            }

            /// <summary>
            /// InitializeModifications must come before InitializeDynamicBones, since the latter
            /// writes into the Modification object the former creates. AddModificationsToList comes
            /// last, so it registers the filled object.
            /// </summary>
            internal void AfterStart()
            {
                InitializeModifications();
                InitializeDynamicBones();

                AddModificationsToList();
            }
            internal void BeforeBodyCatalogInit()
            {
                Bandit2BodyDoomGuyDefSkinAddedEvent += onSkinAdded;
            }
            internal void AfterBodyCatalogInit()
            {

            }

            private void InitializeModifications()
            {
                // Uses the same skin token and -1 as the AddModification call, which keeps this
                // modification paired with that registration. It also reads assetBundle, so it
                // needs the bundle that Start loads first.
                DoomGuyDefWobblePrefabModification = new Modification("WobblePrefab.prefab", "chest", "Bandit2Body", "TALMERIO_SKIN_DOOMGUYDEF_NAME", -1, false, assetBundle);
            }
            private void InitializeDynamicBones()
            {
                // Bone data named "Wobble1" with values 0.091, 0.035 and 0.879, zeroed other
                // numbers and vectors, empty lists and no frozen axis.
                DoomGuyDefWobblePrefabModification.dynamicBoneData = new DynamicBoneData("Wobble1", 0.091f, null, 0.035f, null, 0.879f, null, 0, null, 0, null, 0, new Vector3(0, 0, 0), new Vector3(0, 0, 0), new Vector3(0, 0, 0), new List<DynamicBoneColliderData> { }, new List<string> { }, DynamicBone.FreezeAxis.None);
            }
            private void AddModificationsToList()
            {
                _DynamicSkinManager.AddModification("TALMERIO_SKIN_DOOMGUYDEF_NAME", -1, DoomGuyDefWobblePrefabModification);
            }

            /// <summary>
            /// Subscribed to the skin-added event before the skin is built; passes only the SkinDef
            /// on to the manager and ignores bodyPrefab.
            /// </summary>
            private static void onSkinAdded(object sender, SkinAddedArgs e)
            {
                _DynamicSkinManager.AddSkinDef(e.skinDef);
            }
        }

        /// <summary>
        /// Event payload that is raised once the skin has been appended, carrying the new SkinDef
        /// and the body prefab it was added to.
        /// </summary>
        public class SkinAddedArgs : System.EventArgs
        {
            public SkinDef skinDef { get; }
            public GameObject bodyPrefab { get; }
            public SkinAddedArgs(SkinDef newSkinDef, GameObject newGameObject)
            {
                skinDef = newSkinDef;
                bodyPrefab = newGameObject;
            }
        }

        /// <summary>
        /// Unity calls this once for the plugin; the steps below run in a fixed order.
        /// </summary>
        private void Start()
        {
            Instance = this;

            BeforeStart();

            // Load our asset bundle using the AssetBundle.LoadFromStream function
            using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("DoomBanditMod.talmeriodoombanditmod"))
            {
                // The stream is disposed when the using block ends, while the loaded bundle stays
                // in the static field for later asset loads.
                assetBundle = AssetBundle.LoadFromStream(stream);
            }

            // Wait for the BodyCatalog to be loaded. once it is, call func that adds the skin
            BodyCatalog.availability.CallWhenAvailable(BodyCatalogInit);

            // Hook the language
            HookEndpointManager.Add(typeof(Language).GetMethod("LoadStrings"), new Action<Action<Language>, Language>(LanguageLoadStrings));

            // We'll need this!
            ReplaceShaders();

            // Runs last, after the bundle exists, because the Modification it builds takes
            // assetBundle.
            AfterStart();
        }

        /// <summary>
        /// Calls the original LoadStrings first, then sets the token on top of whatever that load
        /// produced.
        /// </summary>
        private static void LanguageLoadStrings(Action<Language> orig, Language self)
        {
            orig(self);

            // Add Skin Token to Language file (DON'T FORGET THIS)
            self.SetStringByToken("TALMERIO_SKIN_DOOMGUYDEF_NAME", "DoomGuy");
        }

        /// <summary>
        /// Stands in for SkinDef.Awake and never calls orig, so the body of Awake is skipped while
        /// this hook is installed.
        /// </summary>
        private static void Nothing(Action<SkinDef> orig, SkinDef self)
        {

        }

        #region SkinNeededMethods
        /// <summary>
        /// Called through BodyCatalog.availability once the catalog is loaded, so FindBodyPrefab
        /// and FindBodyIndex below can succeed.
        /// </summary>
        private static void BodyCatalogInit()
        {
            // Subscribes onSkinAdded here, before the skin is added, because the event is raised
            // without a null check.
            BeforeBodyCatalogInit();

            // Awake is a non-public instance method, so both binding flags are needed to find it.
            MethodInfo SkinDefAwakeMethodInfo = typeof(SkinDef).GetMethod("Awake", BindingFlags.Instance | BindingFlags.NonPublic);

            // Hook that fixes awake errors
            HookEndpointManager.Add(SkinDefAwakeMethodInfo, new Action<Action<SkinDef>, SkinDef>(Nothing));

            // Add the custom skin
            AddBandit2BodyDoomGuyDefSkin();

            // Removal is given a new delegate to the same static method, so the Awake suppression
            // covers only skin creation.
            HookEndpointManager.Remove(SkinDefAwakeMethodInfo, new Action<Action<SkinDef>, SkinDef>(Nothing));

            AfterBodyCatalogInit();
        }

        private static event EventHandler<SkinAddedArgs> Bandit2BodyDoomGuyDefSkinAddedEvent;



        /// <summary>
        /// Raises the event with the plugin instance as sender; this relies on the handler
        /// subscribed in BeforeBodyCatalogInit.
        /// </summary>
        private static void Bandit2BodyDoomGuyDefSkinAdded(SkinDef skinDef, GameObject bodyPrefab)
        {
            Bandit2BodyDoomGuyDefSkinAddedEvent(Instance, new SkinAddedArgs(skinDef, bodyPrefab));
        }

        /// <summary>
        /// Each lookup that fails logs a warning and returns without changing anything. Each skin
        /// field is then set through TryCatchThrow, so a failure names the field that broke.
        /// </summary>
        private static void AddBandit2BodyDoomGuyDefSkin()
        {
            string bodyName = "Bandit2Body";
            string skinName = "DoomGuyDef";

            try
            {
                SkinDef skin;
                ModelSkinController skinController;
                Renderer[] renderers;

                // First, load our target body
                GameObject mainBodyPrefab = BodyCatalog.FindBodyPrefab(bodyName);

                // Check if it is not null
                if (!mainBodyPrefab)
                {
                    // Reached when FindBodyPrefab returns nothing for "Bandit2Body".
                    InstanceLogger.LogWarning($"Failed to add \"{skinName}\" skin because \"{bodyName}\" doesn't exist");
                    return;
                }

                // We'll be needing this
                ModelLocator mainModelLocator = mainBodyPrefab.GetComponent<ModelLocator>();

                // Make sure it exists
                if (!mainModelLocator)
                {
                    InstanceLogger.LogWarning($"Failed to add \"{skinName}\" skin to \"{bodyName}\" because it doesn't have \"ModelLocator\" component");
                    return;
                }

                // We'll also be needing this shit
                GameObject mainObject = mainModelLocator.modelTransform.gameObject;

                // Make sure it exists
                skinController = mainObject ? mainObject.GetComponent<ModelSkinController>() : null;
                // mainObject is tested with Unity's bool conversion first, so a missing model
                // object also ends up in this branch.
                if (!skinController)
                {
                    InstanceLogger.LogWarning($"Failed to add \"{skinName}\" skin to \"{bodyName}\" because it doesn't have \"ModelSkinController\" component");
                    return;                    
                }

                // This one as well
                renderers = mainObject.GetComponentsInChildren<Renderer>(true);

                // Create skin instance
                skin = ScriptableObject.CreateInstance<SkinDef>();

                // Add icon
                TryCatchThrow("Icon", delegate () { skin.icon = assetBundle.LoadAsset<Sprite>("Assets\\SkinMods\\DoomBanditMod\\Icons\\DoomGuyDefIcon.png"); });

                // Name isn't displayed, but Idk give it based on the skin's given name
                (skin as UnityEngine.Object).name = skinName;
                // Give it the language token
                skin.nameToken = "TALMERIO_SKIN_DOOMGUYDEF_NAME";
                // Give it its main model
                skin.rootObject = mainObject;

                // Add the rest
                TryCatchThrow("Base Skins", delegate () { skin.baseSkins = new SkinDef[] { skinController.skins[0] }; });
                // FirstOrDefault returns null when no unlockable is cached as "DoomGuy", which
                // leaves the skin with no unlockableDef.
                TryCatchThrow("Unlockable Name", delegate () { skin.unlockableDef = ContentManager.unlockableDefs.FirstOrDefault(def => def.cachedName == "DoomGuy"); });
                TryCatchThrow("Game Object Activations", delegate () { skin.gameObjectActivations = Array.Empty<SkinDef.GameObjectActivation>(); });
                // Indices come from GetComponentsInChildren with inactive objects included. A body
                // with fewer than eight renderers makes renderers[7] throw, which is reported as
                // the "Renderer Infos" field. All three entries use DoomMAT, the material
                // ReplaceShaders moves to HGStandard.
                TryCatchThrow("Renderer Infos", delegate () { skin.rendererInfos = new CharacterModel.RendererInfo[]
                {
                    new CharacterModel.RendererInfo
                    {
                        defaultMaterial = assetBundle.LoadAsset<Material>("Assets/Resourcers3/DoomMAT.mat"),
                        defaultShadowCastingMode = ShadowCastingMode.On,
                        ignoreOverlays = false,
                        renderer = renderers[2]
                    },
                    new CharacterModel.RendererInfo
                    {
                        defaultMaterial = assetBundle.LoadAsset<Material>("Assets/Resourcers3/DoomMAT.mat"),
                        defaultShadowCastingMode = ShadowCastingMode.On,
                        ignoreOverlays = false,
                        renderer = renderers[4]
                    },
                    new CharacterModel.RendererInfo
                    {
                        defaultMaterial = assetBundle.LoadAsset<Material>("Assets/Resourcers3/DoomMAT.mat"),
                        defaultShadowCastingMode = ShadowCastingMode.On,
                        ignoreOverlays = false,
                        renderer = renderers[7]
                    } }; });
                // Covers renderers 0 to 7 one by one; only indices 2, 4 and 7 receive meshes from
                // the bundle, while the rest pair their renderer with a null mesh.
                TryCatchThrow("Mesh Replacements", delegate () { skin.meshReplacements = new SkinDef.MeshReplacement[] {
                    new SkinDef.MeshReplacement
                    {
                        mesh = null,
                        renderer = renderers[0]
                    },
                    new SkinDef.MeshReplacement
                    {
                        mesh = null,
                        renderer = renderers[1]
                    },
                    new SkinDef.MeshReplacement
                    {
                        mesh = assetBundle.LoadAsset<Mesh>("Assets\\SkinMods\\DoomBanditMod\\Meshes\\DoomGuyMesh.mesh"),
                        renderer = renderers[2]
                    },
                    new SkinDef.MeshReplacement
                    {
                        mesh = null,
                        renderer = renderers[3]
                    },
                    new SkinDef.MeshReplacement
                    {
                        mesh = assetBundle.LoadAsset<Mesh>("Assets\\SkinMods\\DoomBanditMod\\Meshes\\DoomGunMesh.mesh"),
                        renderer = renderers[4]
                    },
                    new SkinDef.MeshReplacement
                    {
                        mesh = null,
                        renderer = renderers[5]
                    },
                    new SkinDef.MeshReplacement
                    {
                        mesh = null,
                        renderer = renderers[6]
                    },
                    new SkinDef.MeshReplacement
                    {
                        mesh = assetBundle.LoadAsset<Mesh>("Assets\\SkinMods\\DoomBanditMod\\Meshes\\BanditPistolMesh.mesh"),
                        renderer = renderers[7]
                    },
                }; });
                // Empty arrays here and for game object activations give the skin no minion,
                // projectile or object-toggle changes.
                TryCatchThrow("Minion Skin Replacements", delegate () { skin.minionSkinReplacements = Array.Empty<SkinDef.MinionSkinReplacement>(); });
                TryCatchThrow("Projectile Ghost Replacements", delegate () { skin.projectileGhostReplacements = Array.Empty<SkinDef.ProjectileGhostReplacement>(); });                

                // Add our new SkinDef to the BodyPrefab
                Array.Resize(ref skinController.skins, skinController.skins.Length + 1);
                // Array.Resize makes a one-longer copy, so the new skin goes in the last slot; for
                // example, 4 skins become 5 and this writes index 4.
                skinController.skins[skinController.skins.Length - 1] = skin;

                // Resize replaced the controller's array, so the catalog entry for this body index
                // is reassigned to the new array.
                BodyCatalog.skins[(int)BodyCatalog.FindBodyIndex(mainBodyPrefab)] = skinController.skins;

                // Reached only after every field is set and the skin is stored, so the manager
                // never sees a half-built skin.
                Bandit2BodyDoomGuyDefSkinAdded(skin, mainBodyPrefab);
            }
            catch (FieldException ex)
            {
                // Caught before the general Exception handler because it is more specific. Its
                // message is the field label and its inner exception is the real error.
                InstanceLogger.LogWarning($"Failed to add \"{skinName}\" skin to \"{bodyName}\"");
                InstanceLogger.LogWarning($"Field causing issue: {ex.Message}");
                InstanceLogger.LogError(ex.InnerException);
            }
            catch (Exception ex)
            {
                InstanceLogger.LogWarning($"Failed to add \"{skinName}\" skin to \"{bodyName}\"");
                InstanceLogger.LogError(ex);
            }
        }

        /// <summary>
        /// Runs one field assignment and rethrows any failure as FieldException with the given
        /// label, which ends AddBandit2BodyDoomGuyDefSkin at that field.
        /// </summary>
        private static void TryCatchThrow(string message, Action action)
        {
            try
            {
                action?.Invoke();
            }
            catch (Exception ex)
            {
                throw new FieldException(message, ex);
            }
        }
        #endregion

        /// <summary>
        /// Each wrapper appends the extension's handler and then invokes the whole chain, so a
        /// single call runs that handler once.
        /// </summary>
        private void BeforeStart()
        {
            BeforeStartDelegate += _DynamicSkinExtension.BeforeStart;
            BeforeStartDelegate?.Invoke();
        }

        private void AfterStart()
        {
            AfterStartDelegate += _DynamicSkinExtension.AfterStart;
            AfterStartDelegate?.Invoke();
        }

        private static void BeforeBodyCatalogInit()
        {
            BeforeBodyCatalogDelegate += _DynamicSkinExtension.BeforeBodyCatalogInit;
            BeforeBodyCatalogDelegate?.Invoke();
        }

        private static void AfterBodyCatalogInit()
        {
            AfterBodyCatalogDelegate += _DynamicSkinExtension.AfterBodyCatalogInit;
            AfterBodyCatalogDelegate?.Invoke();
        }

        private static void ReplaceShaders()
        {
            LoadMaterialsWithReplacedShader("RoR2/Base/Shaders/HGStandard.shader", "Assets/Resourcers3/DoomMAT.mat");
        }

        private static void LoadMaterialsWithReplacedShader(string shaderPath, params string[] materialPaths)
        {
            // WaitForCompletion blocks until the Addressables load finishes, so the shader is
            // ready before any material is changed.
            Shader replacementShader = Addressables.LoadAssetAsync<Shader>(shaderPath).WaitForCompletion();

            foreach (var path in materialPaths)
            {
                // Loaded from the asset bundle, so ReplaceShaders must run after the bundle is
                // loaded in Start.
                Material material = assetBundle.LoadAsset<Material>(path);
                material.shader = replacementShader;
                materialsWithRoRShader.Add(material);
            }
            return;
        }
    }
}
