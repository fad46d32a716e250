/*
 * Holds the settings that DynamicSkinManager copies onto the DynamicBone it adds to a
 * modification's part, each field going to the component's m_ field of the same meaning. rootName
 * and exclusions are names looked up among that part's transforms.
 */
using System.Collections.Generic;
using UnityEngine;

namespace RuneFoxMods.DynamicSkins
{
    // The settings of the DynamicBone that sways a modification.
    public class DynamicBoneData
    {
        public DynamicBoneData(string rootName, float damping, AnimationCurve dampingDistrib, float elasticity, AnimationCurve elasticityDistrib, float stiffness, AnimationCurve stiffnessDistrib, float inert, AnimationCurve inertDistrib, float radius, AnimationCurve radiusDistrib, float endLength, Vector3 endOffset, Vector3 gravity, Vector3 force, List<DynamicBoneColliderData> colliders, List<string> exclusions, DynamicBone.FreezeAxis freezeAxis)
        {
            this.rootName = rootName;
            this.damping = damping;
            this.dampingDistrib = dampingDistrib;
            this.elasticity = elasticity;
            this.elasticityDistrib = elasticityDistrib;
            this.stiffness = stiffness;
            this.stiffnessDistrib = stiffnessDistrib;
            this.inert = inert;
            this.inertDistrib = inertDistrib;
            this.radius = radius;
            this.radiusDistrib = radiusDistrib;
            this.endLength = endLength;
            this.endOffset = endOffset;
            this.gravity = gravity;
            this.force = force;
            this.exclusions = exclusions;
            this.freezeAxis = freezeAxis;
        }

        /// <summary>
        /// If no transform of the part bears this name, the DynamicBone's root is left null.
        /// </summary>
        public string rootName;
        public float damping;
        /// <summary>
        /// AnimationCurve is a class, so the component shares these curve instances rather than
        /// getting copies.
        /// </summary>
        public AnimationCurve dampingDistrib;
        public float elasticity;
        public AnimationCurve elasticityDistrib;
        public float stiffness;
        public AnimationCurve stiffnessDistrib;
        public float inert;
        public AnimationCurve inertDistrib;
        public float radius;
        public AnimationCurve radiusDistrib;
        public float endLength;
        public Vector3 endOffset;
        public Vector3 gravity;
        public Vector3 force;
        /// <summary>
        /// These are names, not transforms: every transform of the part whose name appears here is
        /// excluded, and the list must not be null, as Contains is called on it.
        /// </summary>
        public List<string> exclusions;
        public DynamicBone.FreezeAxis freezeAxis;
    }

    public class DynamicBoneColliderData { }
}
