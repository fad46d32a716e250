using UnityEngine;

namespace RuneFoxMods.DynamicSkins
{
    // A part that a skin hangs on one of its model's bones.
    public class Modification
    {
        public Modification(string prefabPath, string parentName, string bodyName, string skinNameToken, int boneIndex, bool affectsBaseModel, AssetBundle assetBundle)
        {
            this.prefabPath = prefabPath;
            this.parentName = parentName;
            prefab = assetBundle.LoadAsset<GameObject>(prefabPath);
        }

        public string prefabPath;
        public string parentName;
        public GameObject prefab;
        public DynamicBoneData dynamicBoneData;
    }
}
