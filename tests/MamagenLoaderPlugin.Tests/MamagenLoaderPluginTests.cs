/*
 * Tests the plug-in end to end on bodies built by LoaderHost: they start it, then read the skins
 * it leaves on the model's ModelSkinController and in BodyCatalog. They also apply skins to check
 * the parts hung on bones and the log. The stub log source writes to Console, so the Log helper
 * captures output by swapping Console.Out. BodyCatalog and Console are static, so parallel runs
 * are switched off for the assembly.
 */
using System;
using System.IO;
using System.Linq;
using MamagenLoaderHost;
using RoR2;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MamagenLoaderPlugin.Tests
{
    // Each test starts the plug-in the way the example host does; the plug-in and its hooks are process-wide.
    public class MamagenLoaderPluginTests
    {
        /// <summary>
        /// These are in the same order as the five added skins after the default one, so both the
        /// skin test and the language test compare against them index by index.
        /// </summary>
        private static readonly string[] Tokens = { "PELROZO_SKIN_MAMAGENSKINDEF_NAME", "PELROZO_SKIN_BUTTESKINDEF_NAME", "PELROZO_SKIN_BLUEBERRYSKINDEF_NAME", "PELROZO_SKIN_MOCHASKINDEF_NAME", "PELROZO_SKIN_LAPISSKINDEF_NAME" };

        private static GameObject Model(GameObject body)
        {
            return body.GetComponent<ModelLocator>().modelTransform.gameObject;
        }

        /// <summary>
        /// Single throws when no transform, or more than one, has that name, so a duplicated bone
        /// also fails the test.
        /// </summary>
        private static string[] PartsUnder(GameObject model, string boneName)
        {
            var bone = model.GetComponentsInChildren<Transform>(true).Single(t => t.name == boneName);
            // Only direct children that carry a DynamicBone count, so the bone chain itself is
            // skipped: under pelvis, stomach has none and TailBase has one, which gives
            // ["TailBase"].
            return Enumerable.Range(0, bone.childCount).Select(bone.GetChild).Where(t => t.gameObject.GetComponent<DynamicBone>()).Select(t => t.name).ToArray();
        }

        // Runs the action and returns what was logged meanwhile.
        private static string Log(Action action)
        {
            var console = Console.Out;
            var log = new StringWriter();
            // The stub ManualLogSource writes straight to Console, so redirecting it catches every
            // warning and error; finally restores the old writer even if the action throws.
            Console.SetOut(log);
            try
            {
                action();
            }
            finally
            {
                Console.SetOut(console);
            }
            return log.ToString();
        }

        [Fact]
        public void StartAddsTheFiveSkinsToLoaderBody()
        {
            var body = LoaderHost.BuildLoaderBody();
            // An empty log means Start produced no warning or error.
            Assert.Equal("", Log(() => LoaderHost.Start(body)));

            var skins = Model(body).GetComponent<ModelSkinController>().skins;
            // The default skin stays at index 0 and the five new ones follow it in order.
            Assert.Equal(new[] { "skinLoaderDefault", "MamagenSkinDef", "ButteSkinDef", "BlueberrySkinDef", "MochaSkinDef", "LapisSkinDef" }, skins.Select(s => s.name));
            Assert.Equal(Tokens, skins.Skip(1).Select(s => s.nameToken));
            Assert.Equal("MamagenSkinDefIcon", skins[1].icon.name);
            Assert.Equal(new[] { "Mamagen", "NewArms" }, skins[1].rendererInfos.Select(r => r.defaultMaterial.name));
            Assert.All(skins.Skip(1).SelectMany(s => s.rendererInfos), r => Assert.Equal("HGStandard", r.defaultMaterial.shader.name));
            // Same, not Equal: the catalog must hold the very array the controller has, not a
            // copy.
            Assert.Same(skins, BodyCatalog.skins[(int)BodyCatalog.FindBodyIndex(body)]);
        }

        [Fact]
        public void LanguageGivesTheSkinNames()
        {
            LoaderHost.Start(LoaderHost.BuildLoaderBody());
            var english = new Language();
            english.LoadStrings();

            Assert.Equal(new[] { "Mamagen", "Dodgeball", "Cotton Candy", "Mocha", "Lapis" }, Tokens.Select(english.GetString));
        }

        [Fact]
        public void ApplyingASkinHangsItsPartsAndAnotherSkinTakesThemOff()
        {
            var body = LoaderHost.BuildLoaderBody();
            LoaderHost.Start(body);
            var model = Model(body);
            var skins = model.GetComponent<ModelSkinController>().skins;
            // The search is depth-first in the order children were added, so index 0 is the arms,
            // 1 the mech and 2 the body mesh, as BuildLoaderBody creates them.
            var renderers = model.GetComponentsInChildren<SkinnedMeshRenderer>(true);

            skins[2].Apply(model);
            // Applying twice must not hang the parts twice; PartsUnder and Single below would then
            // see duplicates.
            skins[2].Apply(model);

            Assert.Equal("ButteBody", renderers[2].sharedMesh.name);
            Assert.Equal("ButteArmsMat", renderers[0].sharedMaterial.name);
            // The mech renderer, which the default skin switches on, is off while this skin is
            // applied.
            Assert.False(renderers[1].gameObject.activeSelf);
            Assert.Equal(new[] { "TailBase" }, PartsUnder(model, "pelvis"));
            Assert.Equal(new[] { "EarL", "EarR" }, PartsUnder(model, "head"));
            Assert.Equal(new[] { "TubesL", "TubesR" }, PartsUnder(model, "stomach"));
            var tail = model.GetComponentsInChildren<DynamicBone>(true).Single(d => d.name == "TailBase");
            Assert.Equal(("TailBase", 0.2f, 0.05f, 0.7f, 0.5f, 0.15f), (tail.m_Root.name, tail.m_Damping, tail.m_Elasticity, tail.m_Stiffness, tail.m_Inert, tail.m_Radius));

            // The default skin has no parts and turns the mech renderer back on, so every part
            // hung by the earlier skin must be gone.
            skins[0].Apply(model);

            Assert.Empty(model.GetComponentsInChildren<DynamicBone>(true));
            Assert.True(renderers[1].gameObject.activeSelf);
        }

        [Fact]
        public void ACatalogWithoutLoaderBodyGetsNoSkins()
        {
            // A bare body with the wrong name and no model.
            var commando = new GameObject("CommandoBody");

            var log = Log(() => LoaderHost.Start(commando));

            Assert.Contains("[Warning:Mamagen Loader] Failed to add \"MamagenSkinDef\" skin because \"LoaderBody\" doesn't exist", log);
            // Index 0 is the only body in the catalog, and it gets no skins.
            Assert.Empty(BodyCatalog.skins[0]);
        }

        [Fact]
        public void ALoaderBodyWithoutModelSkinControllerIsWarnedOf()
        {
            var body = LoaderHost.BuildLoaderBody();
            // In the stub, Destroy only marks the controller: GetComponent still returns it, but
            // it converts to false as a Unity object.
            UnityEngine.Object.Destroy(Model(body).GetComponent<ModelSkinController>());

            var log = Log(() => LoaderHost.Start(body));

            Assert.Contains("Failed to add \"LapisSkinDef\" skin to \"LoaderBody\" because it doesn't have \"ModelSkinController\" component", log);
        }

        [Fact]
        public void AMissingBoneIsWarnedOfAndTheOtherPartsStillHang()
        {
            var body = LoaderHost.BuildLoaderBody();
            LoaderHost.Start(body);
            var model = Model(body);
            // The rename comes after Start, so the skins are built already and only Apply meets
            // the missing bone.
            model.GetComponentsInChildren<Transform>(true).Single(t => t.name == "head").name = "neck";

            var log = Log(() => model.GetComponent<ModelSkinController>().skins[1].Apply(model));

            Assert.Contains("Failed to add \"EarL.prefab\" of \"MamagenSkinDef\" under \"head\"", log);
            // Parts on the bones that remain are still hung even after the head part fails.
            Assert.Equal(new[] { "TailBase" }, PartsUnder(model, "pelvis"));
            Assert.Equal(new[] { "TubesL", "TubesR" }, PartsUnder(model, "stomach"));
        }
    }
}
