/*
 * Builds the Loader body and starts the plug-in on it through LoaderHost.Start. It then applies
 * each skin the catalog holds for that body. After each skin it prints the renderers' meshes and
 * materials, the mech object's active state and the DynamicBone settings of the parts under three
 * bones.
 */
using System;
using System.Linq;
using RoR2;
using UnityEngine;

namespace MamagenLoaderHost
{
    // Starts the plug-in as the game does, then shows the Loader in each of its skins.
    public static class Program
    {
        public static void Main()
        {
            var body = LoaderHost.BuildLoaderBody();
            LoaderHost.Start(body);

            var english = new Language();
            // Only the default skin's token gets a name here; any other skin prints its raw
            // nameToken, since GetString falls back to the token.
            english.LoadStrings();
            english.SetStringByToken("LOADER_SKIN_DEFAULT_NAME", "Default");

            var model = body.GetComponent<ModelLocator>().modelTransform.gameObject;
            // Hierarchy order follows the build order in LoaderHost, so 0 is the arms, 1 the mech
            // and 2 the body. Passing true keeps the mech renderer in the array even when a skin
            // has deactivated it.
            var renderers = model.GetComponentsInChildren<SkinnedMeshRenderer>(true);
            var bones = model.GetComponentsInChildren<Transform>(true);
            foreach (var skin in BodyCatalog.skins[(int)BodyCatalog.FindBodyIndex(body)])
            {
                skin.Apply(model);
                Console.WriteLine(english.GetString(skin.nameToken) + " (" + skin.name + ")");
                Console.WriteLine("  body: " + Describe(renderers[2]));
                Console.WriteLine("  arms: " + Describe(renderers[0]));
                Console.WriteLine("  " + renderers[1].name + " active: " + renderers[1].gameObject.activeSelf);
                foreach (var boneName in new[] { "pelvis", "head", "stomach" })
                {
                    var bone = Array.Find(bones, b => b.name == boneName);
                    // Children without a DynamicBone drop out through Unity's bool conversion of a
                    // component.
                    var parts = Enumerable.Range(0, bone.childCount).Select(bone.GetChild).Select(p => p.gameObject.GetComponent<DynamicBone>()).Where(d => d);
                    Console.WriteLine("  " + boneName + ": " + string.Join(", ", parts.Select(Describe)));
                }
            }
        }

        private static string Describe(SkinnedMeshRenderer renderer)
        {
            return "mesh " + renderer.sharedMesh.name + ", material " + renderer.sharedMaterial.name + " (" + renderer.sharedMaterial.shader.name + ")";
        }

        private static string Describe(DynamicBone bone)
        {
            return bone.name + " [DynamicBone root " + bone.m_Root.name + ", damping " + bone.m_Damping + ", elasticity " + bone.m_Elasticity + ", stiffness " + bone.m_Stiffness + ", inert " + bone.m_Inert + ", radius " + bone.m_Radius + ", freeze " + bone.m_FreezeAxis + "]";
        }
    }
}
