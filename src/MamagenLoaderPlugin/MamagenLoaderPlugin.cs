/*
 * Adds five extra skins to the LoaderBody character and wires them into a dynamic-bone skin
 * system. Start loads an asset bundle embedded in the assembly, points a fixed set of its
 * materials at the game's standard shader, and hooks Language.LoadStrings so the five skin name
 * tokens resolve to display names. Once BodyCatalog is available, each Add…Skin method builds a
 * SkinDef from bundle assets, appends it to the model's ModelSkinController and to
 * BodyCatalog.skins, then raises a per-skin event. DynamicSkinExtension subscribes to those
 * events, hands each new SkinDef to a shared DynamicSkinManager, and also registers the extra
 * prefabs (tail, ears, tubes) for every skin. The static assetBundle, both static helper instances
 * and the delegate and event fields are shared state, so the order of calls in Start and
 * BodyCatalogInit matters.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Logging;
using RoR2;
using UnityEngine;
using System.Reflection;
using RuneFoxMods.DynamicSkins;
using MonoMod.RuntimeDetour;
using MonoMod.RuntimeDetour.HookGen;
using UnityEngine.AddressableAssets;

namespace MamagenLoader
{
    /// <summary>
    /// BepInEx discovers the plugin through this attribute and creates it as a MonoBehaviour, so
    /// Unity calls Start once the component is live.
    /// </summary>
    [BepInPlugin("com.PelroZo.MamagenLoader", "Mamagen Loader", "1.1.0")]
    public class MamagenLoaderPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Set at the top of Start; every static helper that logs or raises an event reaches the
        /// plugin through this property.
        /// </summary>
        internal static MamagenLoaderPlugin Instance
        {
            get;
            private set;
        }

        /// <summary>
        /// Resolves to null while Instance is unset, so a log call made before Start assigns
        /// Instance would throw NullReferenceException.
        /// </summary>
        internal static ManualLogSource InstanceLogger
        {
            get { return Instance?.Logger; }
        }

        /// <summary>
        /// Loaded once in Start and read by ReplaceShaders, every skin builder and the Modification
        /// constructors, so all of them need Start to have loaded it first.
        /// </summary>
        private static AssetBundle assetBundle;

        /// <summary>
        /// The order of steps matters: the instance must exist before BeforeStart reads its Logger,
        /// and the bundle must be loaded before the shader swap, the catalog callback and
        /// AfterStart use it.
        /// </summary>
        private void Start()
        {
            // DynamicSkinExtension.BeforeStart reads MamagenLoaderPlugin.Instance.Logger, so this
            // assignment has to come before BeforeStart.
            Instance = this;

            BeforeStart();

            // The resource name is the default namespace plus the embedded file name; if it does
            // not match, GetManifestResourceStream returns null and the bundle load fails here.
            using (var assetStream = Assembly.GetExecutingAssembly().GetManifestResourceStream("MamagenLoader.pelrozomamagenloader"))
            {
                assetBundle = AssetBundle.LoadFromStream(assetStream);
            }

            // BodyCatalogInit needs body prefabs to look up LoaderBody, so it is deferred until
            // the catalog reports itself available instead of being called directly.
            BodyCatalog.availability.CallWhenAvailable(BodyCatalogInit);

            // Hooks Language.LoadStrings through reflection so the skin tokens are set again every
            // time a language loads, not just once.
            HookEndpointManager.Add(typeof(Language).GetMethod("LoadStrings"), (Action<Action<Language>, Language>) LanguageLoadStrings);

            // Runs after the bundle load because it pulls materials out of assetBundle; the skin
            // builders later load these same material paths.
            ReplaceShaders();

            // AfterStart builds the Modification objects from assetBundle, so it must stay after
            // the bundle load.
            AfterStart();
        }

        /// <summary>
        /// Parameterless multicast delegate type used for the before/after extension points below.
        /// </summary>
        public delegate void VoidDelegate();

        /// <summary>
        /// One shared extension instance; its BeforeStart, AfterStart and BeforeBodyCatalogInit are
        /// attached to the delegates of this class.
        /// </summary>
        private static DynamicSkinExtension _DynamicSkinExtension = new DynamicSkinExtension();

        /// <summary>
        /// One shared manager used by both the SkinDef.Apply hook and DynamicSkinExtension, so
        /// skins and modifications registered here are what the hook sees.
        /// </summary>
        private static DynamicSkinManager _DynamicSkinManager = new DynamicSkinManager();

        /// <summary>
        /// Starts null; BeforeStart adds the extension handler before invoking it.
        /// </summary>
        private static VoidDelegate BeforeStartDelegate;
        private void BeforeStart()
        {
            // This grabs and invokes any subscribers that want code to be run before the execution of this class starts.
            BeforeStartDelegate += _DynamicSkinExtension.BeforeStart;
            BeforeStartDelegate?.Invoke();
        }

        private static VoidDelegate AfterStartDelegate;
        private void AfterStart()
        {
            // This grabs and invokes any subscribers that want code to be run after the execution of this class ends.
            AfterStartDelegate += _DynamicSkinExtension.AfterStart;
            AfterStartDelegate?.Invoke();
        }

        /// <summary>
        /// Adds the extension handler and invokes it, which subscribes onSkinAdded to all five
        /// skin-added events before any skin is built.
        /// </summary>
        private static VoidDelegate BeforeBodyCatalogDelegate;
        /// <summary>
        /// BodyCatalogInit calls this first, because each skin builder raises its event without a
        /// null check and needs a subscriber to be present.
        /// </summary>
        private static void BeforeBodyCatalogInit()
        {
            BeforeBodyCatalogDelegate += _DynamicSkinExtension.BeforeBodyCatalogInit;
            BeforeBodyCatalogDelegate?.Invoke();
        }

        /// <summary>
        /// Same pattern as the other extension points; the extension's handler here is empty, so
        /// invoking it has no effect as the code stands.
        /// </summary>
        private static VoidDelegate AfterBodyCatalogDelegate;
        private static void AfterBodyCatalogInit()
        {
            AfterBodyCatalogDelegate += _DynamicSkinExtension.AfterBodyCatalogInit;
            AfterBodyCatalogDelegate?.Invoke();
        }

        /// <summary>
        /// Passes the standard shader path and the ten skin materials (a body and an arms material
        /// for each of the five skins) to the loader.
        /// </summary>
        private static void ReplaceShaders()
        {
            LoadMaterialsWithReplacedShader("RoR2/Base/Shaders/HGStandard.shader", "Assets/MatsandTextures/Mamagen.mat", "Assets/MatsandTextures/NewArms.mat", "Assets/MatsandTextures/ButteMat.mat", "Assets/MatsandTextures/ButteArmsMat.mat", "Assets/MatsandTextures/BlueMat.mat", "Assets/MatsandTextures/BlueArms.mat", "Assets/MatsandTextures/MochaMat.mat", "Assets/MatsandTextures/MochaArms.mat", "Assets/MatsandTextures/LapisMat.mat", "Assets/MatsandTextures/LapisArms.mat");
        }

        /// <summary>
        /// Holds a reference to each material whose shader was swapped; entries are only added,
        /// never removed.
        /// </summary>
        private static readonly List<Material> materialsWithRoRShader = new List<Material>();
        /// <summary>
        /// Loads the shader once and assigns it to every listed material, so adding a skin material
        /// only needs another path in the call above.
        /// </summary>
        private static void LoadMaterialsWithReplacedShader(string shaderPath, params string[] materialPaths)
        {
            // WaitForCompletion blocks until the addressable shader is loaded, so the shader is
            // ready before any material is touched.
            var shader = Addressables.LoadAssetAsync<Shader>(shaderPath).WaitForCompletion();
            foreach (var materialPath in materialPaths)
            {
                // A path missing from the bundle gives null here, and the next line then throws,
                // which stops Start before the later steps run.
                Material material = assetBundle.LoadAsset<Material>(materialPath);
                // Bundle materials are switched to the game's shader at runtime rather than
                // keeping whatever shader reference they carry from the bundle.
                material.shader = shader;
                materialsWithRoRShader.Add(material);
            }
        }

        /// <summary>
        /// Hook body for Language.LoadStrings: the original load runs first, then the five skin
        /// tokens are written, so these display names replace any earlier value for the same
        /// tokens.
        /// </summary>
        private static void LanguageLoadStrings(Action<Language> orig, Language self)
        {
            // Calling orig first keeps the game's normal string loading; the overrides below would
            // be lost if they ran before it.
            orig(self);
            // The token strings here must match the nameToken set in each skin builder and the
            // keys passed to DynamicSkinManager.AddModification.
            self.SetStringByToken("PELROZO_SKIN_MAMAGENSKINDEF_NAME", "Mamagen");
            self.SetStringByToken("PELROZO_SKIN_BUTTESKINDEF_NAME", "Dodgeball");
            self.SetStringByToken("PELROZO_SKIN_BLUEBERRYSKINDEF_NAME", "Cotton Candy");
            self.SetStringByToken("PELROZO_SKIN_MOCHASKINDEF_NAME", "Mocha");
            self.SetStringByToken("PELROZO_SKIN_LAPISSKINDEF_NAME", "Lapis");
        }

        /// <summary>
        /// No-op replacement for SkinDef.Awake, used only while this plugin creates its own SkinDef
        /// instances.
        /// </summary>
        private static void Nothing(Action<SkinDef> orig, SkinDef self) { }

        /// <summary>
        /// Builds all five skins in one pass once the body catalog is ready, wrapped in the
        /// before/after extension points.
        /// </summary>
        private static void BodyCatalogInit()
        {
            // Must run before any builder so the skin-added events already have onSkinAdded
            // attached.
            BeforeBodyCatalogInit();

            // Awake is non-public, so the lookup needs NonPublic and Instance flags.
            var awakeMethodInfo = typeof(SkinDef).GetMethod("Awake", BindingFlags.NonPublic | BindingFlags.Instance);

            // ScriptableObject.CreateInstance runs Awake straight away, before any skin field is
            // filled, so SkinDef.Awake is replaced with Nothing while the skins are built.
            HookEndpointManager.Add(awakeMethodInfo, (Action<Action<SkinDef>, SkinDef>)Nothing);

            // Each builder catches and logs its own exceptions, so one failing skin does not stop
            // the ones after it.
            AddLoaderBodyMamagenSkinDefSkin();
            AddLoaderBodyButteSkinDefSkin();
            AddLoaderBodyBlueberrySkinDefSkin();
            AddLoaderBodyMochaSkinDefSkin();
            AddLoaderBodyLapisSkinDefSkin();

            // Removing the same delegate restores SkinDef.Awake, so SkinDefs created later by
            // anything else run their normal Awake.
            HookEndpointManager.Remove(awakeMethodInfo, (Action<Action<SkinDef>, SkinDef>)Nothing);

            // Called after the Awake hook is removed, so extension code here sees the normal
            // SkinDef behaviour.
            AfterBodyCatalogInit();
        }
        
        /// <summary>
        /// Payload for the skin-added events: the new SkinDef and the body prefab it was attached
        /// to, both fixed at construction.
        /// </summary>
        public class SkinAddedArgs : EventArgs
        {
            public SkinAddedArgs(SkinDef newSkinDef, GameObject newGameObject)
            {
                this.skinDef = newSkinDef;
                this.bodyPrefab = newGameObject;
            }

            /// <summary>
            /// Get-only auto-property, so it can only be set from the constructor.
            /// </summary>
            public SkinDef skinDef
            {
                get;
            }

            public GameObject bodyPrefab
            {
                get;
            }
        }

        /// <summary>
        /// Raised once the Mamagen skin is attached to the skin controller and catalog;
        /// DynamicSkinExtension subscribes onSkinAdded to it.
        /// </summary>
        private static event EventHandler<SkinAddedArgs> LoaderBodyMamagenSkinDefSkinAddedEvent;

        /// <summary>
        /// Raises the event with Instance as sender; it invokes the event field directly and so
        /// depends on BeforeBodyCatalogInit having subscribed first.
        /// </summary>
        private static void LoaderBodyMamagenSkinDefSkinAdded(SkinDef skinDef, GameObject bodyPrefab)
        {
            LoaderBodyMamagenSkinDefSkinAddedEvent(Instance, new SkinAddedArgs(skinDef, bodyPrefab));
        }

        /// <summary>
        /// Builds the first skin for LoaderBody and appends it to the body's skins; a missing
        /// prefab, locator or skin controller logs a warning and returns without adding anything.
        /// </summary>
        private static void AddLoaderBodyMamagenSkinDefSkin()
        {
            string bodyName = "LoaderBody";

            string skinName = "MamagenSkinDef";
            try
            {
                // Looks the body up by its catalog name, which only works once the catalog is
                // available; this is why the builder runs from BodyCatalogInit.
                GameObject bodyPrefab = BodyCatalog.FindBodyPrefab(bodyName);
                // Unity's bool conversion treats both null and destroyed objects as false, so both
                // cases take this early return.
                if (!bodyPrefab)
                {
                    InstanceLogger.LogWarning("Failed to add \"" + skinName + "\" skin because \"" + bodyName + "\" doesn't exist");
                    return;
                }

                // The skin needs the model object, which is reached through the ModelLocator on
                // the body prefab.
                ModelLocator modelLocator = bodyPrefab.GetComponent<ModelLocator>();
                if (!modelLocator)
                {
                    InstanceLogger.LogWarning("Failed to add \"" + skinName + "\" skin to \"" + bodyName + "\" because it doesn't have \"ModelLocator\" component");
                    return;
                }

                // If modelTransform is null this line throws, and the exception ends up in the
                // general catch below rather than in one of the early returns.
                var model = modelLocator.modelTransform.gameObject;

                // The conditional avoids calling GetComponent on a missing model; either case
                // leaves modelSkinController null and takes the warning path.
                ModelSkinController modelSkinController = model ? model.GetComponent<ModelSkinController>() : null;
                if (!modelSkinController)
                {
                    InstanceLogger.LogWarning("Failed to add \"" + skinName + "\" skin to \"" + bodyName + "\" because it doesn't have \"ModelSkinController\" component");
                    return;
                }

                // Passing true includes inactive renderers, so the indexes below count every
                // renderer in the model hierarchy; the skin uses indexes 0, 1 and 2, so the model
                // needs at least three.
                var renderers = model.GetComponentsInChildren<Renderer>(true);

                // Awake is hooked to Nothing at this point, so the new SkinDef starts empty and is
                // filled field by field below.
                var skin = ScriptableObject.CreateInstance<SkinDef>();
                // Each TryCatchThrow label names the field being set, so a failure is logged under
                // that label through the FieldException catch.
                TryCatchThrow("Icon", () => skin.icon = assetBundle.LoadAsset<Sprite>("Assets\\SkinMods\\MamagenLoader\\Icons\\MamagenSkinDefIcon.png"));
                skin.name = skinName;
                skin.nameToken = "PELROZO_SKIN_MAMAGENSKINDEF_NAME";
                skin.rootObject = model;
                // No base skins, so this skin starts from the model's own defaults rather than
                // layering on another SkinDef.
                TryCatchThrow("Base Skins", () => skin.baseSkins = Array.Empty<SkinDef>());
                // A null unlockableDef leaves the skin without an unlock requirement.
                TryCatchThrow("Unlockable Name", () => skin.unlockableDef = null);

                // Hides the object of renderers[1] when this skin is applied; an index past the
                // end throws inside the lambda and is reported under this label.
                TryCatchThrow("Game Object Activations", () => skin.gameObjectActivations = new SkinDef.GameObjectActivation[]
                {
                    new SkinDef.GameObjectActivation { gameObject = renderers[1].gameObject, shouldActivate = false }
                });
                // Two renderer entries: the bundle body material on renderers[2] and the arms
                // material on renderers[0], both casting shadows and accepting overlays.
                TryCatchThrow("Renderer Infos", () => skin.rendererInfos = new CharacterModel.RendererInfo[]
                {
                    new CharacterModel.RendererInfo
                    {
                        defaultMaterial = assetBundle.LoadAsset<Material>("Assets/MatsandTextures/Mamagen.mat"),
                        defaultShadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On,
                        ignoreOverlays = false,
                        renderer = renderers[2]
                    },
                    new CharacterModel.RendererInfo
                    {
                        defaultMaterial = assetBundle.LoadAsset<Material>("Assets/MatsandTextures/NewArms.mat"),
                        defaultShadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On,
                        ignoreOverlays = false,
                        renderer = renderers[0]
                    }
                });

                // Mesh swaps use the same renderer indexes as the renderer infos, body mesh on
                // renderers[2] and arms mesh on renderers[0], so material and mesh stay paired.
                TryCatchThrow("Mesh Replacements", () => skin.meshReplacements = new SkinDef.MeshReplacement[]
                {
                    new SkinDef.MeshReplacement { mesh = assetBundle.LoadAsset<Mesh>("Assets\\SkinMods\\MamagenLoader\\Meshes\\MamagenBody.mesh"), renderer = renderers[2] },
                    new SkinDef.MeshReplacement { mesh = assetBundle.LoadAsset<Mesh>("Assets\\SkinMods\\MamagenLoader\\Meshes\\MamaArms.mesh"), renderer = renderers[0] },
                });
                // Empty arrays rather than nulls, so code reading these fields gets zero entries.
                TryCatchThrow("Minion Skin Replacements", () => skin.minionSkinReplacements = Array.Empty<SkinDef.MinionSkinReplacement>());
                TryCatchThrow("Projectile Ghost Replacements", () => skin.projectileGhostReplacements = Array.Empty<SkinDef.ProjectileGhostReplacement>());

                // Array.Resize allocates a new array and stores it back through ref, e.g. a
                // controller with 4 skins gets a 5-slot array and the new skin goes in slot 4.
                Array.Resize(ref modelSkinController.skins, modelSkinController.skins.Length + 1);
                modelSkinController.skins[modelSkinController.skins.Length - 1] = skin;
                // Resize replaced the controller's array, so the catalog entry for this body is
                // pointed at the new array; otherwise the catalog would keep the old, shorter
                // list.
                BodyCatalog.skins[(int)BodyCatalog.FindBodyIndex(bodyPrefab)] = modelSkinController.skins;

                // Raised only after the skin is in both the controller and the catalog, so
                // subscribers see a fully registered skin.
                LoaderBodyMamagenSkinDefSkinAdded(skin, bodyPrefab);
            }
            catch (FieldException e)
            {
                // A FieldException comes from TryCatchThrow: its message is the field label and
                // the inner exception holds the real error.
                InstanceLogger.LogWarning("Failed to add \"" + skinName + "\" skin to \"" + bodyName + "\"");
                InstanceLogger.LogWarning("Field causing issue: " + e.Message);
                InstanceLogger.LogError(e.InnerException);
            }
            catch (Exception e)
            {
                // Any other failure, such as a null modelTransform or a failure in the resize and
                // catalog update, is logged here with the whole exception.
                InstanceLogger.LogWarning("Failed to add \"" + skinName + "\" skin to \"" + bodyName + "\"");
                InstanceLogger.LogError(e);
            }
        }

        /// <summary>
        /// Raised once the Butte skin is registered; onSkinAdded is subscribed to it in
        /// BeforeBodyCatalogInit.
        /// </summary>
        private static event EventHandler<SkinAddedArgs> LoaderBodyButteSkinDefSkinAddedEvent;

        /// <summary>
        /// Invokes the event field directly, so it depends on BeforeBodyCatalogInit having
        /// subscribed a handler first.
        /// </summary>
        private static void LoaderBodyButteSkinDefSkinAdded(SkinDef skinDef, GameObject bodyPrefab)
        {
            LoaderBodyButteSkinDefSkinAddedEvent(Instance, new SkinAddedArgs(skinDef, bodyPrefab));
        }

        /// <summary>
        /// Same steps as the Mamagen builder, using the Butte icon, the Butte materials and meshes,
        /// and the BUTTESKINDEF name token.
        /// </summary>
        private static void AddLoaderBodyButteSkinDefSkin()
        {
            string bodyName = "LoaderBody";

            string skinName = "ButteSkinDef";
            try
            {
                GameObject bodyPrefab = BodyCatalog.FindBodyPrefab(bodyName);
                if (!bodyPrefab)
                {
                    InstanceLogger.LogWarning("Failed to add \"" + skinName + "\" skin because \"" + bodyName + "\" doesn't exist");
                    return;
                }

                ModelLocator modelLocator = bodyPrefab.GetComponent<ModelLocator>();
                if (!modelLocator)
                {
                    InstanceLogger.LogWarning("Failed to add \"" + skinName + "\" skin to \"" + bodyName + "\" because it doesn't have \"ModelLocator\" component");
                    return;
                }

                var model = modelLocator.modelTransform.gameObject;

                ModelSkinController modelSkinController = model ? model.GetComponent<ModelSkinController>() : null;
                if (!modelSkinController)
                {
                    InstanceLogger.LogWarning("Failed to add \"" + skinName + "\" skin to \"" + bodyName + "\" because it doesn't have \"ModelSkinController\" component");
                    return;
                }

                var renderers = model.GetComponentsInChildren<Renderer>(true);

                var skin = ScriptableObject.CreateInstance<SkinDef>();
                TryCatchThrow("Icon", () => skin.icon = assetBundle.LoadAsset<Sprite>("Assets\\SkinMods\\MamagenLoader\\Icons\\ButteSkinDefIcon.png"));
                // The name token set here must match the one in LanguageLoadStrings and the Butte
                // keys used in AddModificationsToList.
                skin.name = skinName;
                skin.nameToken = "PELROZO_SKIN_BUTTESKINDEF_NAME";
                skin.rootObject = model;
                TryCatchThrow("Base Skins", () => skin.baseSkins = Array.Empty<SkinDef>());
                TryCatchThrow("Unlockable Name", () => skin.unlockableDef = null);

                TryCatchThrow("Game Object Activations", () => skin.gameObjectActivations = new SkinDef.GameObjectActivation[]
                {
                    new SkinDef.GameObjectActivation { gameObject = renderers[1].gameObject, shouldActivate = false }
                });
                TryCatchThrow("Renderer Infos", () => skin.rendererInfos = new CharacterModel.RendererInfo[]
                {
                    new CharacterModel.RendererInfo
                    {
                        defaultMaterial = assetBundle.LoadAsset<Material>("Assets/MatsandTextures/ButteMat.mat"),
                        defaultShadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On,
                        ignoreOverlays = false,
                        renderer = renderers[2]
                    },
                    new CharacterModel.RendererInfo
                    {
                        defaultMaterial = assetBundle.LoadAsset<Material>("Assets/MatsandTextures/ButteArmsMat.mat"),
                        defaultShadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On,
                        ignoreOverlays = false,
                        renderer = renderers[0]
                    }
                });

                TryCatchThrow("Mesh Replacements", () => skin.meshReplacements = new SkinDef.MeshReplacement[]
                {
                    new SkinDef.MeshReplacement { mesh = assetBundle.LoadAsset<Mesh>("Assets\\SkinMods\\MamagenLoader\\Meshes\\ButteBody.mesh"), renderer = renderers[2] },
                    new SkinDef.MeshReplacement { mesh = assetBundle.LoadAsset<Mesh>("Assets\\SkinMods\\MamagenLoader\\Meshes\\ButteArms.mesh"), renderer = renderers[0] },
                });
                TryCatchThrow("Minion Skin Replacements", () => skin.minionSkinReplacements = Array.Empty<SkinDef.MinionSkinReplacement>());
                TryCatchThrow("Projectile Ghost Replacements", () => skin.projectileGhostReplacements = Array.Empty<SkinDef.ProjectileGhostReplacement>());

                // Appends after any skin added earlier in the same pass, so this skin's slot
                // depends on how many skins the controller already holds.
                Array.Resize(ref modelSkinController.skins, modelSkinController.skins.Length + 1);
                modelSkinController.skins[modelSkinController.skins.Length - 1] = skin;
                BodyCatalog.skins[(int)BodyCatalog.FindBodyIndex(bodyPrefab)] = modelSkinController.skins;

                // Hands the skin to DynamicSkinManager through onSkinAdded.
                LoaderBodyButteSkinDefSkinAdded(skin, bodyPrefab);
            }
            catch (FieldException e)
            {
                InstanceLogger.LogWarning("Failed to add \"" + skinName + "\" skin to \"" + bodyName + "\"");
                InstanceLogger.LogWarning("Field causing issue: " + e.Message);
                InstanceLogger.LogError(e.InnerException);
            }
            catch (Exception e)
            {
                InstanceLogger.LogWarning("Failed to add \"" + skinName + "\" skin to \"" + bodyName + "\"");
                InstanceLogger.LogError(e);
            }
        }

        /// <summary>
        /// Raised once the Blueberry skin is registered; its display name comes from the
        /// BLUEBERRYSKINDEF token.
        /// </summary>
        private static event EventHandler<SkinAddedArgs> LoaderBodyBlueberrySkinDefSkinAddedEvent;

        /// <summary>
        /// Invokes the event field directly and relies on the subscription made in
        /// BeforeBodyCatalogInit.
        /// </summary>
        private static void LoaderBodyBlueberrySkinDefSkinAdded(SkinDef skinDef, GameObject bodyPrefab)
        {
            LoaderBodyBlueberrySkinDefSkinAddedEvent(Instance, new SkinAddedArgs(skinDef, bodyPrefab));
        }

        /// <summary>
        /// Same steps as the Mamagen builder, with the Blueberry icon, the Blue materials and the
        /// Blue meshes.
        /// </summary>
        private static void AddLoaderBodyBlueberrySkinDefSkin()
        {
            string bodyName = "LoaderBody";

            string skinName = "BlueberrySkinDef";
            try
            {
                GameObject bodyPrefab = BodyCatalog.FindBodyPrefab(bodyName);
                if (!bodyPrefab)
                {
                    InstanceLogger.LogWarning("Failed to add \"" + skinName + "\" skin because \"" + bodyName + "\" doesn't exist");
                    return;
                }

                ModelLocator modelLocator = bodyPrefab.GetComponent<ModelLocator>();
                if (!modelLocator)
                {
                    InstanceLogger.LogWarning("Failed to add \"" + skinName + "\" skin to \"" + bodyName + "\" because it doesn't have \"ModelLocator\" component");
                    return;
                }

                var model = modelLocator.modelTransform.gameObject;

                ModelSkinController modelSkinController = model ? model.GetComponent<ModelSkinController>() : null;
                if (!modelSkinController)
                {
                    InstanceLogger.LogWarning("Failed to add \"" + skinName + "\" skin to \"" + bodyName + "\" because it doesn't have \"ModelSkinController\" component");
                    return;
                }

                var renderers = model.GetComponentsInChildren<Renderer>(true);

                var skin = ScriptableObject.CreateInstance<SkinDef>();
                TryCatchThrow("Icon", () => skin.icon = assetBundle.LoadAsset<Sprite>("Assets\\SkinMods\\MamagenLoader\\Icons\\BlueberrySkinDefIcon.png"));
                skin.name = skinName;
                // Must stay equal to the Blueberry keys in LanguageLoadStrings and in
                // AddModificationsToList.
                skin.nameToken = "PELROZO_SKIN_BLUEBERRYSKINDEF_NAME";
                skin.rootObject = model;
                TryCatchThrow("Base Skins", () => skin.baseSkins = Array.Empty<SkinDef>());
                TryCatchThrow("Unlockable Name", () => skin.unlockableDef = null);

                TryCatchThrow("Game Object Activations", () => skin.gameObjectActivations = new SkinDef.GameObjectActivation[]
                {
                    new SkinDef.GameObjectActivation { gameObject = renderers[1].gameObject, shouldActivate = false }
                });
                TryCatchThrow("Renderer Infos", () => skin.rendererInfos = new CharacterModel.RendererInfo[]
                {
                    new CharacterModel.RendererInfo
                    {
                        defaultMaterial = assetBundle.LoadAsset<Material>("Assets/MatsandTextures/BlueMat.mat"),
                        defaultShadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On,
                        ignoreOverlays = false,
                        renderer = renderers[2]
                    },
                    new CharacterModel.RendererInfo
                    {
                        defaultMaterial = assetBundle.LoadAsset<Material>("Assets/MatsandTextures/BlueArms.mat"),
                        defaultShadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On,
                        ignoreOverlays = false,
                        renderer = renderers[0]
                    }
                });

                TryCatchThrow("Mesh Replacements", () => skin.meshReplacements = new SkinDef.MeshReplacement[]
                {
                    new SkinDef.MeshReplacement { mesh = assetBundle.LoadAsset<Mesh>("Assets\\SkinMods\\MamagenLoader\\Meshes\\BlueBody.mesh"), renderer = renderers[2] },
                    new SkinDef.MeshReplacement { mesh = assetBundle.LoadAsset<Mesh>("Assets\\SkinMods\\MamagenLoader\\Meshes\\BlueArms.mesh"), renderer = renderers[0] },
                });
                TryCatchThrow("Minion Skin Replacements", () => skin.minionSkinReplacements = Array.Empty<SkinDef.MinionSkinReplacement>());
                TryCatchThrow("Projectile Ghost Replacements", () => skin.projectileGhostReplacements = Array.Empty<SkinDef.ProjectileGhostReplacement>());

                // Grows the controller's skin array by one slot; the catalog assignment below then
                // picks up the new array.
                Array.Resize(ref modelSkinController.skins, modelSkinController.skins.Length + 1);
                modelSkinController.skins[modelSkinController.skins.Length - 1] = skin;
                BodyCatalog.skins[(int)BodyCatalog.FindBodyIndex(bodyPrefab)] = modelSkinController.skins;

                LoaderBodyBlueberrySkinDefSkinAdded(skin, bodyPrefab);
            }
            catch (FieldException e)
            {
                InstanceLogger.LogWarning("Failed to add \"" + skinName + "\" skin to \"" + bodyName + "\"");
                InstanceLogger.LogWarning("Field causing issue: " + e.Message);
                InstanceLogger.LogError(e.InnerException);
            }
            catch (Exception e)
            {
                InstanceLogger.LogWarning("Failed to add \"" + skinName + "\" skin to \"" + bodyName + "\"");
                InstanceLogger.LogError(e);
            }
        }

        /// <summary>
        /// Raised once the Mocha skin is registered in the controller and catalog.
        /// </summary>
        private static event EventHandler<SkinAddedArgs> LoaderBodyMochaSkinDefSkinAddedEvent;

        /// <summary>
        /// Invokes the event field directly and relies on onSkinAdded already being attached.
        /// </summary>
        private static void LoaderBodyMochaSkinDefSkinAdded(SkinDef skinDef, GameObject bodyPrefab)
        {
            LoaderBodyMochaSkinDefSkinAddedEvent(Instance, new SkinAddedArgs(skinDef, bodyPrefab));
        }

        /// <summary>
        /// Same steps as the Mamagen builder, with the Mocha icon, materials and meshes and the
        /// MOCHASKINDEF token.
        /// </summary>
        private static void AddLoaderBodyMochaSkinDefSkin()
        {
            string bodyName = "LoaderBody";

            string skinName = "MochaSkinDef";
            try
            {
                GameObject bodyPrefab = BodyCatalog.FindBodyPrefab(bodyName);
                if (!bodyPrefab)
                {
                    InstanceLogger.LogWarning("Failed to add \"" + skinName + "\" skin because \"" + bodyName + "\" doesn't exist");
                    return;
                }

                ModelLocator modelLocator = bodyPrefab.GetComponent<ModelLocator>();
                if (!modelLocator)
                {
                    InstanceLogger.LogWarning("Failed to add \"" + skinName + "\" skin to \"" + bodyName + "\" because it doesn't have \"ModelLocator\" component");
                    return;
                }

                var model = modelLocator.modelTransform.gameObject;

                ModelSkinController modelSkinController = model ? model.GetComponent<ModelSkinController>() : null;
                if (!modelSkinController)
                {
                    InstanceLogger.LogWarning("Failed to add \"" + skinName + "\" skin to \"" + bodyName + "\" because it doesn't have \"ModelSkinController\" component");
                    return;
                }

                var renderers = model.GetComponentsInChildren<Renderer>(true);

                var skin = ScriptableObject.CreateInstance<SkinDef>();
                TryCatchThrow("Icon", () => skin.icon = assetBundle.LoadAsset<Sprite>("Assets\\SkinMods\\MamagenLoader\\Icons\\MochaSkinDefIcon.png"));
                skin.name = skinName;
                // Must stay equal to the Mocha keys in LanguageLoadStrings and
                // AddModificationsToList.
                skin.nameToken = "PELROZO_SKIN_MOCHASKINDEF_NAME";
                skin.rootObject = model;
                TryCatchThrow("Base Skins", () => skin.baseSkins = Array.Empty<SkinDef>());
                TryCatchThrow("Unlockable Name", () => skin.unlockableDef = null);

                TryCatchThrow("Game Object Activations", () => skin.gameObjectActivations = new SkinDef.GameObjectActivation[]
                {
                    new SkinDef.GameObjectActivation { gameObject = renderers[1].gameObject, shouldActivate = false }
                });
                TryCatchThrow("Renderer Infos", () => skin.rendererInfos = new CharacterModel.RendererInfo[]
                {
                    new CharacterModel.RendererInfo
                    {
                        defaultMaterial = assetBundle.LoadAsset<Material>("Assets/MatsandTextures/MochaMat.mat"),
                        defaultShadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On,
                        ignoreOverlays = false,
                        renderer = renderers[2]
                    },
                    new CharacterModel.RendererInfo
                    {
                        defaultMaterial = assetBundle.LoadAsset<Material>("Assets/MatsandTextures/MochaArms.mat"),
                        defaultShadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On,
                        ignoreOverlays = false,
                        renderer = renderers[0]
                    }
                });

                TryCatchThrow("Mesh Replacements", () => skin.meshReplacements = new SkinDef.MeshReplacement[]
                {
                    new SkinDef.MeshReplacement { mesh = assetBundle.LoadAsset<Mesh>("Assets\\SkinMods\\MamagenLoader\\Meshes\\MochaBody.mesh"), renderer = renderers[2] },
                    new SkinDef.MeshReplacement { mesh = assetBundle.LoadAsset<Mesh>("Assets\\SkinMods\\MamagenLoader\\Meshes\\MochaArms.mesh"), renderer = renderers[0] },
                });
                TryCatchThrow("Minion Skin Replacements", () => skin.minionSkinReplacements = Array.Empty<SkinDef.MinionSkinReplacement>());
                TryCatchThrow("Projectile Ghost Replacements", () => skin.projectileGhostReplacements = Array.Empty<SkinDef.ProjectileGhostReplacement>());

                // The resize replaces the array reference, which is why the catalog entry is
                // written again on the next line.
                Array.Resize(ref modelSkinController.skins, modelSkinController.skins.Length + 1);
                modelSkinController.skins[modelSkinController.skins.Length - 1] = skin;
                BodyCatalog.skins[(int)BodyCatalog.FindBodyIndex(bodyPrefab)] = modelSkinController.skins;

                LoaderBodyMochaSkinDefSkinAdded(skin, bodyPrefab);
            }
            catch (FieldException e)
            {
                InstanceLogger.LogWarning("Failed to add \"" + skinName + "\" skin to \"" + bodyName + "\"");
                InstanceLogger.LogWarning("Field causing issue: " + e.Message);
                InstanceLogger.LogError(e.InnerException);
            }
            catch (Exception e)
            {
                InstanceLogger.LogWarning("Failed to add \"" + skinName + "\" skin to \"" + bodyName + "\"");
                InstanceLogger.LogError(e);
            }
        }

        /// <summary>
        /// Raised once the Lapis skin is registered; it is the last skin built in BodyCatalogInit.
        /// </summary>
        private static event EventHandler<SkinAddedArgs> LoaderBodyLapisSkinDefSkinAddedEvent;

        /// <summary>
        /// Invokes the event field directly and relies on the subscription made in
        /// BeforeBodyCatalogInit.
        /// </summary>
        private static void LoaderBodyLapisSkinDefSkinAdded(SkinDef skinDef, GameObject bodyPrefab)
        {
            LoaderBodyLapisSkinDefSkinAddedEvent(Instance, new SkinAddedArgs(skinDef, bodyPrefab));
        }

        /// <summary>
        /// Same steps as the Mamagen builder, with the Lapis icon, materials and meshes and the
        /// LAPISSKINDEF token.
        /// </summary>
        private static void AddLoaderBodyLapisSkinDefSkin()
        {
            string bodyName = "LoaderBody";

            string skinName = "LapisSkinDef";
            try
            {
                GameObject bodyPrefab = BodyCatalog.FindBodyPrefab(bodyName);
                if (!bodyPrefab)
                {
                    InstanceLogger.LogWarning("Failed to add \"" + skinName + "\" skin because \"" + bodyName + "\" doesn't exist");
                    return;
                }

                ModelLocator modelLocator = bodyPrefab.GetComponent<ModelLocator>();
                if (!modelLocator)
                {
                    InstanceLogger.LogWarning("Failed to add \"" + skinName + "\" skin to \"" + bodyName + "\" because it doesn't have \"ModelLocator\" component");
                    return;
                }

                var model = modelLocator.modelTransform.gameObject;

                ModelSkinController modelSkinController = model ? model.GetComponent<ModelSkinController>() : null;
                if (!modelSkinController)
                {
                    InstanceLogger.LogWarning("Failed to add \"" + skinName + "\" skin to \"" + bodyName + "\" because it doesn't have \"ModelSkinController\" component");
                    return;
                }

                var renderers = model.GetComponentsInChildren<Renderer>(true);

                var skin = ScriptableObject.CreateInstance<SkinDef>();
                TryCatchThrow("Icon", () => skin.icon = assetBundle.LoadAsset<Sprite>("Assets\\SkinMods\\MamagenLoader\\Icons\\LapisSkinDefIcon.png"));
                skin.name = skinName;
                // Must stay equal to the Lapis keys in LanguageLoadStrings and
                // AddModificationsToList.
                skin.nameToken = "PELROZO_SKIN_LAPISSKINDEF_NAME";
                skin.rootObject = model;
                TryCatchThrow("Base Skins", () => skin.baseSkins = Array.Empty<SkinDef>());
                TryCatchThrow("Unlockable Name", () => skin.unlockableDef = null);

                TryCatchThrow("Game Object Activations", () => skin.gameObjectActivations = new SkinDef.GameObjectActivation[]
                {
                    new SkinDef.GameObjectActivation { gameObject = renderers[1].gameObject, shouldActivate = false }
                });
                TryCatchThrow("Renderer Infos", () => skin.rendererInfos = new CharacterModel.RendererInfo[]
                {
                    new CharacterModel.RendererInfo
                    {
                        defaultMaterial = assetBundle.LoadAsset<Material>("Assets/MatsandTextures/LapisMat.mat"),
                        defaultShadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On,
                        ignoreOverlays = false,
                        renderer = renderers[2]
                    },
                    new CharacterModel.RendererInfo
                    {
                        defaultMaterial = assetBundle.LoadAsset<Material>("Assets/MatsandTextures/LapisArms.mat"),
                        defaultShadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On,
                        ignoreOverlays = false,
                        renderer = renderers[0]
                    }
                });

                TryCatchThrow("Mesh Replacements", () => skin.meshReplacements = new SkinDef.MeshReplacement[]
                {
                    new SkinDef.MeshReplacement { mesh = assetBundle.LoadAsset<Mesh>("Assets\\SkinMods\\MamagenLoader\\Meshes\\LapisBody.mesh"), renderer = renderers[2] },
                    new SkinDef.MeshReplacement { mesh = assetBundle.LoadAsset<Mesh>("Assets\\SkinMods\\MamagenLoader\\Meshes\\LapisArms.mesh"), renderer = renderers[0] },
                });
                TryCatchThrow("Minion Skin Replacements", () => skin.minionSkinReplacements = Array.Empty<SkinDef.MinionSkinReplacement>());
                TryCatchThrow("Projectile Ghost Replacements", () => skin.projectileGhostReplacements = Array.Empty<SkinDef.ProjectileGhostReplacement>());

                // Built last, so the Lapis skin ends up after the other four skins added in this
                // pass.
                Array.Resize(ref modelSkinController.skins, modelSkinController.skins.Length + 1);
                modelSkinController.skins[modelSkinController.skins.Length - 1] = skin;
                BodyCatalog.skins[(int)BodyCatalog.FindBodyIndex(bodyPrefab)] = modelSkinController.skins;

                LoaderBodyLapisSkinDefSkinAdded(skin, bodyPrefab);
            }
            catch (FieldException e)
            {
                InstanceLogger.LogWarning("Failed to add \"" + skinName + "\" skin to \"" + bodyName + "\"");
                InstanceLogger.LogWarning("Field causing issue: " + e.Message);
                InstanceLogger.LogError(e.InnerException);
            }
            catch (Exception e)
            {
                InstanceLogger.LogWarning("Failed to add \"" + skinName + "\" skin to \"" + bodyName + "\"");
                InstanceLogger.LogError(e);
            }
        }

        /// <summary>
        /// Ties the skins to DynamicSkinManager: it hooks SkinDef.Apply, builds the per-skin
        /// Modification objects with their dynamic bone settings, and registers each new SkinDef
        /// when its added event fires.
        /// </summary>
        public class DynamicSkinExtension
        {
            /// <summary>
            /// Five modifications per skin (tail base, left and right ear, left and right tubes)
            /// for five skins, 25 fields in all, filled in InitializeModifications.
            /// </summary>
            private Modification MamagenSkinDefTailBaseModification;
            private Modification MamagenSkinDefEarLModification;
            private Modification MamagenSkinDefEarRModification;
            private Modification MamagenSkinDefTubesLModification;
            private Modification MamagenSkinDefTubesRModification;
            private Modification ButteSkinDefTailBaseModification;
            private Modification ButteSkinDefEarLModification;
            private Modification ButteSkinDefEarRModification;
            private Modification ButteSkinDefTubesLModification;
            private Modification ButteSkinDefTubesRModification;
            private Modification BlueberrySkinDefTailBaseModification;
            private Modification BlueberrySkinDefEarLModification;
            private Modification BlueberrySkinDefEarRModification;
            private Modification BlueberrySkinDefTubesLModification;
            private Modification BlueberrySkinDefTubesRModification;
            private Modification MochaSkinDefTailBaseModification;
            private Modification MochaSkinDefEarLModification;
            private Modification MochaSkinDefEarRModification;
            private Modification MochaSkinDefTubesLModification;
            private Modification MochaSkinDefTubesRModification;
            private Modification LapisSkinDefTailBaseModification;
            private Modification LapisSkinDefEarLModification;
            private Modification LapisSkinDefEarRModification;
            private Modification LapisSkinDefTubesLModification;
            private Modification LapisSkinDefTubesRModification;

            /// <summary>
            /// Runs through BeforeStartDelegate, so it sees the Instance set at the top of Start.
            /// </summary>
            internal void BeforeStart() 
            {
                // The manager gets the plugin's logger before any hook can call into it.
                _DynamicSkinManager.InstanceLogger = MamagenLoaderPlugin.Instance.Logger;

                // Looks up SkinDef.Apply by name; nameof ties the lookup to the real method name.
                var skinApply = typeof(SkinDef).GetMethod(nameof(SkinDef.Apply));

                // From here on every SkinDef.Apply call goes through
                // DynamicSkinManager.SkinDefApply, which receives the original method as its first
                // argument.
                new Hook(skinApply, (Action<Action<SkinDef, GameObject>, SkinDef, GameObject>)_DynamicSkinManager.SkinDefApply).Apply();
            }
            /// <summary>
            /// Order matters: the Modification objects must exist before InitializeDynamicBones
            /// writes to them and before AddModificationsToList hands them to the manager.
            /// </summary>
            internal void AfterStart() 
            {
                // Runs from AfterStart, after Start has loaded assetBundle, which every
                // Modification receives.
                InitializeModifications();
                InitializeDynamicBones();
                AddModificationsToList();
            }

            /// <summary>
            /// Attaches the same static handler to all five events, so each new skin reaches the
            /// manager the same way.
            /// </summary>
            internal void BeforeBodyCatalogInit() 
            {
                LoaderBodyMamagenSkinDefSkinAddedEvent += onSkinAdded;
                LoaderBodyButteSkinDefSkinAddedEvent += onSkinAdded;
                LoaderBodyBlueberrySkinDefSkinAddedEvent += onSkinAdded;
                LoaderBodyMochaSkinDefSkinAddedEvent += onSkinAdded;
                LoaderBodyLapisSkinDefSkinAddedEvent += onSkinAdded;
            }
            /// <summary>
            /// Empty handler, so the after-catalog extension point currently does nothing.
            /// </summary>
            internal void AfterBodyCatalogInit() { }

            /// <summary>
            /// Each Modification is built from a prefab name in the bundle, a bone name to attach
            /// under, the body name, the skin token, a number and a flag; for each part the same
            /// prefab, bone and number are used across all five skins.
            /// </summary>
            private void InitializeModifications()
            {
                // The number given here for each part (122 for TailBase, 33 and 30 for the ears,
                // 111 and 109 for the tubes) is passed again with the same part in
                // AddModificationsToList.
                MamagenSkinDefTailBaseModification = new Modification("TailBase.prefab", "pelvis", "LoaderBody", "PELROZO_SKIN_MAMAGENSKINDEF_NAME", 122, true, MamagenLoaderPlugin.assetBundle);
                MamagenSkinDefEarLModification = new Modification("EarL.prefab", "head", "LoaderBody", "PELROZO_SKIN_MAMAGENSKINDEF_NAME", 33, true, MamagenLoaderPlugin.assetBundle);
                MamagenSkinDefEarRModification = new Modification("EarR.prefab", "head", "LoaderBody", "PELROZO_SKIN_MAMAGENSKINDEF_NAME", 30, true, MamagenLoaderPlugin.assetBundle);
                MamagenSkinDefTubesLModification = new Modification("TubesL.prefab", "stomach", "LoaderBody", "PELROZO_SKIN_MAMAGENSKINDEF_NAME", 111, true, MamagenLoaderPlugin.assetBundle);
                MamagenSkinDefTubesRModification = new Modification("TubesR.prefab", "stomach", "LoaderBody", "PELROZO_SKIN_MAMAGENSKINDEF_NAME", 109, true, MamagenLoaderPlugin.assetBundle);
                ButteSkinDefTailBaseModification = new Modification("TailBase.prefab", "pelvis", "LoaderBody", "PELROZO_SKIN_BUTTESKINDEF_NAME", 122, true, MamagenLoaderPlugin.assetBundle);
                ButteSkinDefEarLModification = new Modification("EarL.prefab", "head", "LoaderBody", "PELROZO_SKIN_BUTTESKINDEF_NAME", 33, true, MamagenLoaderPlugin.assetBundle);
                ButteSkinDefEarRModification = new Modification("EarR.prefab", "head", "LoaderBody", "PELROZO_SKIN_BUTTESKINDEF_NAME", 30, true, MamagenLoaderPlugin.assetBundle);
                ButteSkinDefTubesLModification = new Modification("TubesL.prefab", "stomach", "LoaderBody", "PELROZO_SKIN_BUTTESKINDEF_NAME", 111, true, MamagenLoaderPlugin.assetBundle);
                ButteSkinDefTubesRModification = new Modification("TubesR.prefab", "stomach", "LoaderBody", "PELROZO_SKIN_BUTTESKINDEF_NAME", 109, true, MamagenLoaderPlugin.assetBundle);
                BlueberrySkinDefTailBaseModification = new Modification("TailBase.prefab", "pelvis", "LoaderBody", "PELROZO_SKIN_BLUEBERRYSKINDEF_NAME", 122, true, MamagenLoaderPlugin.assetBundle);
                BlueberrySkinDefEarLModification = new Modification("EarL.prefab", "head", "LoaderBody", "PELROZO_SKIN_BLUEBERRYSKINDEF_NAME", 33, true, MamagenLoaderPlugin.assetBundle);
                BlueberrySkinDefEarRModification = new Modification("EarR.prefab", "head", "LoaderBody", "PELROZO_SKIN_BLUEBERRYSKINDEF_NAME", 30, true, MamagenLoaderPlugin.assetBundle);
                BlueberrySkinDefTubesLModification = new Modification("TubesL.prefab", "stomach", "LoaderBody", "PELROZO_SKIN_BLUEBERRYSKINDEF_NAME", 111, true, MamagenLoaderPlugin.assetBundle);
                BlueberrySkinDefTubesRModification = new Modification("TubesR.prefab", "stomach", "LoaderBody", "PELROZO_SKIN_BLUEBERRYSKINDEF_NAME", 109, true, MamagenLoaderPlugin.assetBundle);
                MochaSkinDefTailBaseModification = new Modification("TailBase.prefab", "pelvis", "LoaderBody", "PELROZO_SKIN_MOCHASKINDEF_NAME", 122, true, MamagenLoaderPlugin.assetBundle);
                MochaSkinDefEarLModification = new Modification("EarL.prefab", "head", "LoaderBody", "PELROZO_SKIN_MOCHASKINDEF_NAME", 33, true, MamagenLoaderPlugin.assetBundle);
                MochaSkinDefEarRModification = new Modification("EarR.prefab", "head", "LoaderBody", "PELROZO_SKIN_MOCHASKINDEF_NAME", 30, true, MamagenLoaderPlugin.assetBundle);
                MochaSkinDefTubesLModification = new Modification("TubesL.prefab", "stomach", "LoaderBody", "PELROZO_SKIN_MOCHASKINDEF_NAME", 111, true, MamagenLoaderPlugin.assetBundle);
                MochaSkinDefTubesRModification = new Modification("TubesR.prefab", "stomach", "LoaderBody", "PELROZO_SKIN_MOCHASKINDEF_NAME", 109, true, MamagenLoaderPlugin.assetBundle);
                LapisSkinDefTailBaseModification = new Modification("TailBase.prefab", "pelvis", "LoaderBody", "PELROZO_SKIN_LAPISSKINDEF_NAME", 122, true, MamagenLoaderPlugin.assetBundle);
                LapisSkinDefEarLModification = new Modification("EarL.prefab", "head", "LoaderBody", "PELROZO_SKIN_LAPISSKINDEF_NAME", 33, true, MamagenLoaderPlugin.assetBundle);
                LapisSkinDefEarRModification = new Modification("EarR.prefab", "head", "LoaderBody", "PELROZO_SKIN_LAPISSKINDEF_NAME", 30, true, MamagenLoaderPlugin.assetBundle);
                LapisSkinDefTubesLModification = new Modification("TubesL.prefab", "stomach", "LoaderBody", "PELROZO_SKIN_LAPISSKINDEF_NAME", 111, true, MamagenLoaderPlugin.assetBundle);
                LapisSkinDefTubesRModification = new Modification("TubesR.prefab", "stomach", "LoaderBody", "PELROZO_SKIN_LAPISSKINDEF_NAME", 109, true, MamagenLoaderPlugin.assetBundle);
            }
            /// <summary>
            /// Gives every Modification its DynamicBoneData; the fields are dereferenced here, so
            /// InitializeModifications must run first.
            /// </summary>
            private void InitializeDynamicBones()
            {
                // The settings are the same for all parts except the fifth float, which is 0.15
                // for TailBase and 0.075 for the ears and tubes; each entry uses no colliders, no
                // exclusions and no frozen axis.
                MamagenSkinDefTailBaseModification.dynamicBoneData = new DynamicBoneData("TailBase", 0.2f, null, 0.05f, null, 0.7f, null, 0.5f, null, 0.15f, null, 0f, Vector3.zero, Vector3.zero, Vector3.zero, new List<DynamicBoneColliderData>(), new List<string>(), DynamicBone.FreezeAxis.None);
                MamagenSkinDefEarLModification.dynamicBoneData = new DynamicBoneData("EarL", 0.2f, null, 0.05f, null, 0.7f, null, 0.5f, null, 0.075f, null, 0f, Vector3.zero, Vector3.zero, Vector3.zero, new List<DynamicBoneColliderData>(), new List<string>(), DynamicBone.FreezeAxis.None);
                MamagenSkinDefEarRModification.dynamicBoneData = new DynamicBoneData("EarR", 0.2f, null, 0.05f, null, 0.7f, null, 0.5f, null, 0.075f, null, 0f, Vector3.zero, Vector3.zero, Vector3.zero, new List<DynamicBoneColliderData>(), new List<string>(), DynamicBone.FreezeAxis.None);
                MamagenSkinDefTubesLModification.dynamicBoneData = new DynamicBoneData("TubesL", 0.2f, null, 0.05f, null, 0.7f, null, 0.5f, null, 0.075f, null, 0f, Vector3.zero, Vector3.zero, Vector3.zero, new List<DynamicBoneColliderData>(), new List<string>(), DynamicBone.FreezeAxis.None);
                MamagenSkinDefTubesRModification.dynamicBoneData = new DynamicBoneData("TubesR", 0.2f, null, 0.05f, null, 0.7f, null, 0.5f, null, 0.075f, null, 0f, Vector3.zero, Vector3.zero, Vector3.zero, new List<DynamicBoneColliderData>(), new List<string>(), DynamicBone.FreezeAxis.None);
                ButteSkinDefTailBaseModification.dynamicBoneData = new DynamicBoneData("TailBase", 0.2f, null, 0.05f, null, 0.7f, null, 0.5f, null, 0.15f, null, 0f, Vector3.zero, Vector3.zero, Vector3.zero, new List<DynamicBoneColliderData>(), new List<string>(), DynamicBone.FreezeAxis.None);
                ButteSkinDefEarLModification.dynamicBoneData = new DynamicBoneData("EarL", 0.2f, null, 0.05f, null, 0.7f, null, 0.5f, null, 0.075f, null, 0f, Vector3.zero, Vector3.zero, Vector3.zero, new List<DynamicBoneColliderData>(), new List<string>(), DynamicBone.FreezeAxis.None);
                ButteSkinDefEarRModification.dynamicBoneData = new DynamicBoneData("EarR", 0.2f, null, 0.05f, null, 0.7f, null, 0.5f, null, 0.075f, null, 0f, Vector3.zero, Vector3.zero, Vector3.zero, new List<DynamicBoneColliderData>(), new List<string>(), DynamicBone.FreezeAxis.None);
                ButteSkinDefTubesLModification.dynamicBoneData = new DynamicBoneData("TubesL", 0.2f, null, 0.05f, null, 0.7f, null, 0.5f, null, 0.075f, null, 0f, Vector3.zero, Vector3.zero, Vector3.zero, new List<DynamicBoneColliderData>(), new List<string>(), DynamicBone.FreezeAxis.None);
                ButteSkinDefTubesRModification.dynamicBoneData = new DynamicBoneData("TubesR", 0.2f, null, 0.05f, null, 0.7f, null, 0.5f, null, 0.075f, null, 0f, Vector3.zero, Vector3.zero, Vector3.zero, new List<DynamicBoneColliderData>(), new List<string>(), DynamicBone.FreezeAxis.None);
                BlueberrySkinDefTailBaseModification.dynamicBoneData = new DynamicBoneData("TailBase", 0.2f, null, 0.05f, null, 0.7f, null, 0.5f, null, 0.15f, null, 0f, Vector3.zero, Vector3.zero, Vector3.zero, new List<DynamicBoneColliderData>(), new List<string>(), DynamicBone.FreezeAxis.None);
                BlueberrySkinDefEarLModification.dynamicBoneData = new DynamicBoneData("EarL", 0.2f, null, 0.05f, null, 0.7f, null, 0.5f, null, 0.075f, null, 0f, Vector3.zero, Vector3.zero, Vector3.zero, new List<DynamicBoneColliderData>(), new List<string>(), DynamicBone.FreezeAxis.None);
                BlueberrySkinDefEarRModification.dynamicBoneData = new DynamicBoneData("EarR", 0.2f, null, 0.05f, null, 0.7f, null, 0.5f, null, 0.075f, null, 0f, Vector3.zero, Vector3.zero, Vector3.zero, new List<DynamicBoneColliderData>(), new List<string>(), DynamicBone.FreezeAxis.None);
                BlueberrySkinDefTubesLModification.dynamicBoneData = new DynamicBoneData("TubesL", 0.2f, null, 0.05f, null, 0.7f, null, 0.5f, null, 0.075f, null, 0f, Vector3.zero, Vector3.zero, Vector3.zero, new List<DynamicBoneColliderData>(), new List<string>(), DynamicBone.FreezeAxis.None);
                BlueberrySkinDefTubesRModification.dynamicBoneData = new DynamicBoneData("TubesR", 0.2f, null, 0.05f, null, 0.7f, null, 0.5f, null, 0.075f, null, 0f, Vector3.zero, Vector3.zero, Vector3.zero, new List<DynamicBoneColliderData>(), new List<string>(), DynamicBone.FreezeAxis.None);
                MochaSkinDefTailBaseModification.dynamicBoneData = new DynamicBoneData("TailBase", 0.2f, null, 0.05f, null, 0.7f, null, 0.5f, null, 0.15f, null, 0f, Vector3.zero, Vector3.zero, Vector3.zero, new List<DynamicBoneColliderData>(), new List<string>(), DynamicBone.FreezeAxis.None);
                MochaSkinDefEarLModification.dynamicBoneData = new DynamicBoneData("EarL", 0.2f, null, 0.05f, null, 0.7f, null, 0.5f, null, 0.075f, null, 0f, Vector3.zero, Vector3.zero, Vector3.zero, new List<DynamicBoneColliderData>(), new List<string>(), DynamicBone.FreezeAxis.None);
                MochaSkinDefEarRModification.dynamicBoneData = new DynamicBoneData("EarR", 0.2f, null, 0.05f, null, 0.7f, null, 0.5f, null, 0.075f, null, 0f, Vector3.zero, Vector3.zero, Vector3.zero, new List<DynamicBoneColliderData>(), new List<string>(), DynamicBone.FreezeAxis.None);
                MochaSkinDefTubesLModification.dynamicBoneData = new DynamicBoneData("TubesL", 0.2f, null, 0.05f, null, 0.7f, null, 0.5f, null, 0.075f, null, 0f, Vector3.zero, Vector3.zero, Vector3.zero, new List<DynamicBoneColliderData>(), new List<string>(), DynamicBone.FreezeAxis.None);
                MochaSkinDefTubesRModification.dynamicBoneData = new DynamicBoneData("TubesR", 0.2f, null, 0.05f, null, 0.7f, null, 0.5f, null, 0.075f, null, 0f, Vector3.zero, Vector3.zero, Vector3.zero, new List<DynamicBoneColliderData>(), new List<string>(), DynamicBone.FreezeAxis.None);
                LapisSkinDefTailBaseModification.dynamicBoneData = new DynamicBoneData("TailBase", 0.2f, null, 0.05f, null, 0.7f, null, 0.5f, null, 0.15f, null, 0f, Vector3.zero, Vector3.zero, Vector3.zero, new List<DynamicBoneColliderData>(), new List<string>(), DynamicBone.FreezeAxis.None);
                LapisSkinDefEarLModification.dynamicBoneData = new DynamicBoneData("EarL", 0.2f, null, 0.05f, null, 0.7f, null, 0.5f, null, 0.075f, null, 0f, Vector3.zero, Vector3.zero, Vector3.zero, new List<DynamicBoneColliderData>(), new List<string>(), DynamicBone.FreezeAxis.None);
                LapisSkinDefEarRModification.dynamicBoneData = new DynamicBoneData("EarR", 0.2f, null, 0.05f, null, 0.7f, null, 0.5f, null, 0.075f, null, 0f, Vector3.zero, Vector3.zero, Vector3.zero, new List<DynamicBoneColliderData>(), new List<string>(), DynamicBone.FreezeAxis.None);
                LapisSkinDefTubesLModification.dynamicBoneData = new DynamicBoneData("TubesL", 0.2f, null, 0.05f, null, 0.7f, null, 0.5f, null, 0.075f, null, 0f, Vector3.zero, Vector3.zero, Vector3.zero, new List<DynamicBoneColliderData>(), new List<string>(), DynamicBone.FreezeAxis.None);
                LapisSkinDefTubesRModification.dynamicBoneData = new DynamicBoneData("TubesR", 0.2f, null, 0.05f, null, 0.7f, null, 0.5f, null, 0.075f, null, 0f, Vector3.zero, Vector3.zero, Vector3.zero, new List<DynamicBoneColliderData>(), new List<string>(), DynamicBone.FreezeAxis.None);
            }

            /// <summary>
            /// Registers all 25 modifications with the manager under their skin token and number,
            /// which must match the values the Modification was built with.
            /// </summary>
            private void AddModificationsToList()
            {
                // The key string is the same nameToken the skin builders set on the SkinDef.
                _DynamicSkinManager.AddModification("PELROZO_SKIN_MAMAGENSKINDEF_NAME", 122, MamagenSkinDefTailBaseModification);
                _DynamicSkinManager.AddModification("PELROZO_SKIN_MAMAGENSKINDEF_NAME", 33, MamagenSkinDefEarLModification);
                _DynamicSkinManager.AddModification("PELROZO_SKIN_MAMAGENSKINDEF_NAME", 30, MamagenSkinDefEarRModification);
                _DynamicSkinManager.AddModification("PELROZO_SKIN_MAMAGENSKINDEF_NAME", 111, MamagenSkinDefTubesLModification);
                _DynamicSkinManager.AddModification("PELROZO_SKIN_MAMAGENSKINDEF_NAME", 109, MamagenSkinDefTubesRModification);
                _DynamicSkinManager.AddModification("PELROZO_SKIN_BUTTESKINDEF_NAME", 122, ButteSkinDefTailBaseModification);
                _DynamicSkinManager.AddModification("PELROZO_SKIN_BUTTESKINDEF_NAME", 33, ButteSkinDefEarLModification);
                _DynamicSkinManager.AddModification("PELROZO_SKIN_BUTTESKINDEF_NAME", 30, ButteSkinDefEarRModification);
                _DynamicSkinManager.AddModification("PELROZO_SKIN_BUTTESKINDEF_NAME", 111, ButteSkinDefTubesLModification);
                _DynamicSkinManager.AddModification("PELROZO_SKIN_BUTTESKINDEF_NAME", 109, ButteSkinDefTubesRModification);
                _DynamicSkinManager.AddModification("PELROZO_SKIN_BLUEBERRYSKINDEF_NAME", 122, BlueberrySkinDefTailBaseModification);
                _DynamicSkinManager.AddModification("PELROZO_SKIN_BLUEBERRYSKINDEF_NAME", 33, BlueberrySkinDefEarLModification);
                _DynamicSkinManager.AddModification("PELROZO_SKIN_BLUEBERRYSKINDEF_NAME", 30, BlueberrySkinDefEarRModification);
                _DynamicSkinManager.AddModification("PELROZO_SKIN_BLUEBERRYSKINDEF_NAME", 111, BlueberrySkinDefTubesLModification);
                _DynamicSkinManager.AddModification("PELROZO_SKIN_BLUEBERRYSKINDEF_NAME", 109, BlueberrySkinDefTubesRModification);
                _DynamicSkinManager.AddModification("PELROZO_SKIN_MOCHASKINDEF_NAME", 122, MochaSkinDefTailBaseModification);
                _DynamicSkinManager.AddModification("PELROZO_SKIN_MOCHASKINDEF_NAME", 33, MochaSkinDefEarLModification);
                _DynamicSkinManager.AddModification("PELROZO_SKIN_MOCHASKINDEF_NAME", 30, MochaSkinDefEarRModification);
                _DynamicSkinManager.AddModification("PELROZO_SKIN_MOCHASKINDEF_NAME", 111, MochaSkinDefTubesLModification);
                _DynamicSkinManager.AddModification("PELROZO_SKIN_MOCHASKINDEF_NAME", 109, MochaSkinDefTubesRModification);
                _DynamicSkinManager.AddModification("PELROZO_SKIN_LAPISSKINDEF_NAME", 122, LapisSkinDefTailBaseModification);
                _DynamicSkinManager.AddModification("PELROZO_SKIN_LAPISSKINDEF_NAME", 33, LapisSkinDefEarLModification);
                _DynamicSkinManager.AddModification("PELROZO_SKIN_LAPISSKINDEF_NAME", 30, LapisSkinDefEarRModification);
                _DynamicSkinManager.AddModification("PELROZO_SKIN_LAPISSKINDEF_NAME", 111, LapisSkinDefTubesLModification);
                _DynamicSkinManager.AddModification("PELROZO_SKIN_LAPISSKINDEF_NAME", 109, LapisSkinDefTubesRModification);
            }

            /// <summary>
            /// Static handler for every skin-added event; it passes the new SkinDef to the shared
            /// manager.
            /// </summary>
            private static void onSkinAdded(object sender, SkinAddedArgs e)
            {
                _DynamicSkinManager.AddSkinDef(e.skinDef);
            }
        }

        /// <summary>
        /// Marks an exception that came from TryCatchThrow, so the catch blocks can tell a labelled
        /// field failure from any other error.
        /// </summary>
        private class FieldException : Exception
        {
            public FieldException(string message, Exception innerException)
                : base(message, innerException)
            { }
        }

        /// <summary>
        /// Runs one field assignment and turns any exception into a FieldException that carries the
        /// field label, with the original error as its inner exception.
        /// </summary>
        private static void TryCatchThrow(string message, Action action)
        {
            try
            {
                // A null action does nothing here because of the null-conditional call.
                action?.Invoke();
            }
            catch (Exception e)
            {
                // Wrapping keeps the original exception as the inner exception, which the
                // FieldException catch logs after the label.
                throw new FieldException(message, e);
            }
        }
    }
}
