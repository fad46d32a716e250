// Stand-in for Risk of Rain 2: the catalog, language and skin types MamagenLoader calls, plus what its host fills in.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace RoR2
{
    public enum BodyIndex { }

    public class ResourceAvailability
    {
        private event Action onAvailable;

        private bool available;

        public void CallWhenAvailable(Action callback)
        {
            if (available)
            {
                callback();
                return;
            }
            onAvailable += callback;
        }

        public void MakeAvailable()
        {
            if (available)
            {
                return;
            }
            available = true;
            onAvailable?.Invoke();
            onAvailable = null;
        }
    }

    public static class BodyCatalog
    {
        public static readonly ResourceAvailability availability = new ResourceAvailability();

        public static SkinDef[][] skins = Array.Empty<SkinDef[]>();

        private static GameObject[] bodyPrefabs = Array.Empty<GameObject>();

        public static void SetBodyPrefabs(GameObject[] newBodyPrefabs)
        {
            bodyPrefabs = newBodyPrefabs;
            skins = Array.ConvertAll(bodyPrefabs, body =>
            {
                var model = body.GetComponent<ModelLocator>()?.modelTransform;
                return model?.gameObject.GetComponent<ModelSkinController>()?.skins ?? Array.Empty<SkinDef>();
            });
        }

        public static GameObject FindBodyPrefab(string bodyName)
        {
            return Array.Find(bodyPrefabs, body => body.name == bodyName);
        }

        public static BodyIndex FindBodyIndex(GameObject bodyPrefab)
        {
            return (BodyIndex)Array.IndexOf(bodyPrefabs, bodyPrefab);
        }
    }

    public class Language
    {
        private Dictionary<string, string> stringsByToken = new Dictionary<string, string>();

        public void LoadStrings()
        {
            // Only empties the table, whereas the game reads the language's string files here.
            stringsByToken = new Dictionary<string, string>();
        }

        public void SetStringByToken(string token, string localizedString)
        {
            stringsByToken[token] = localizedString;
        }

        public string GetString(string token)
        {
            return stringsByToken.TryGetValue(token, out var localizedString) ? localizedString : token;
        }
    }

    public class UnlockableDef : ScriptableObject { }

    public class CharacterModel : MonoBehaviour
    {
        public struct RendererInfo
        {
            public Renderer renderer;
            public Material defaultMaterial;
            public UnityEngine.Rendering.ShadowCastingMode defaultShadowCastingMode;
            public bool ignoreOverlays;
        }
    }

    public class ModelLocator : MonoBehaviour
    {
        public Transform modelTransform;
    }

    public class ModelSkinController : MonoBehaviour
    {
        public SkinDef[] skins;
    }

    public class SkinDef : ScriptableObject
    {
        public Sprite icon;
        public string nameToken;
        public GameObject rootObject;
        public SkinDef[] baseSkins;
        public UnlockableDef unlockableDef;
        public GameObjectActivation[] gameObjectActivations;
        public CharacterModel.RendererInfo[] rendererInfos;
        public MeshReplacement[] meshReplacements;
        public MinionSkinReplacement[] minionSkinReplacements;
        public ProjectileGhostReplacement[] projectileGhostReplacements;

        public struct GameObjectActivation
        {
            public GameObject gameObject;
            public bool shouldActivate;
        }

        public struct MeshReplacement
        {
            public Renderer renderer;
            public Mesh mesh;
        }

        public struct MinionSkinReplacement { }

        public struct ProjectileGhostReplacement { }

        // The game bakes the skin here, from the fields above.
        private void Awake() { }

        // The game finds these renderers and objects again under modelObject; here they are changed where they stand.
        public void Apply(GameObject modelObject)
        {
            foreach (var rendererInfo in rendererInfos)
            {
                rendererInfo.renderer.sharedMaterial = rendererInfo.defaultMaterial;
            }
            foreach (var meshReplacement in meshReplacements)
            {
                ((SkinnedMeshRenderer)meshReplacement.renderer).sharedMesh = meshReplacement.mesh;
            }
            foreach (var activation in gameObjectActivations)
            {
                activation.gameObject.SetActive(activation.shouldActivate);
            }
        }
    }
}
