using System.Linq;
using MamagenLoader;
using RoR2;
using UnityEngine;
using UnityEngine.AddressableAssets;

namespace MamagenLoaderHost
{
    // The part of Risk of Rain 2 and BepInEx around the plug-in: the Loader's body and its start.
    public static class LoaderHost
    {
        // LoaderBody -> mdlLoader with its default skin, its renderers in the order the plug-in indexes them, and its bones.
        public static GameObject BuildLoaderBody()
        {
            var body = new GameObject("LoaderBody");
            var model = Child("mdlLoader", body.transform);
            body.AddComponent<ModelLocator>().modelTransform = model.transform;

            var shader = Addressables.LoadAssetAsync<Shader>("RoR2/Base/Shaders/HGStandard.shader").WaitForCompletion();
            var renderers = new[] { "LoaderArmsMesh", "LoaderMechMesh", "LoaderMesh" }.Select(name =>
            {
                var renderer = Child(name, model.transform).AddComponent<SkinnedMeshRenderer>();
                renderer.sharedMesh = new Mesh { name = name };
                renderer.sharedMaterial = new Material { name = "mat" + name, shader = shader };
                return renderer;
            }).ToArray();

            var pelvis = Child("pelvis", Child("ROOT", model.transform).transform);
            Child("head", Child("chest", Child("stomach", pelvis.transform).transform).transform);

            var defaultSkin = ScriptableObject.CreateInstance<SkinDef>();
            defaultSkin.name = "skinLoaderDefault";
            defaultSkin.nameToken = "LOADER_SKIN_DEFAULT_NAME";
            defaultSkin.rootObject = model;
            defaultSkin.rendererInfos = renderers.Select(r => new CharacterModel.RendererInfo { renderer = r, defaultMaterial = r.sharedMaterial }).ToArray();
            defaultSkin.meshReplacements = renderers.Select(r => new SkinDef.MeshReplacement { renderer = r, mesh = r.sharedMesh }).ToArray();
            defaultSkin.gameObjectActivations = new[] { new SkinDef.GameObjectActivation { gameObject = renderers[1].gameObject, shouldActivate = true } };
            model.AddComponent<ModelSkinController>().skins = new[] { defaultSkin };
            return body;
        }

        // As the game and BepInEx: the catalog is filled, the plug-in is added to a GameObject, the catalog becomes available.
        public static void Start(params GameObject[] bodyPrefabs)
        {
            BodyCatalog.SetBodyPrefabs(bodyPrefabs);
            new GameObject("BepInEx_Manager").AddComponent<MamagenLoaderPlugin>();
            BodyCatalog.availability.MakeAvailable();
        }

        private static GameObject Child(string name, Transform parent)
        {
            var child = new GameObject(name);
            child.transform.parent = parent;
            return child;
        }
    }
}
