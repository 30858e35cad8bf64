using System;
using System.Linq;
using UnityEngine;

namespace ValdeTra.Tavern
{
    // Keeping bones' posed rotations on top of the animator: Restore puts back the
    // animated rotation where the bone was left untouched, Remember records the rotation
    // that was set, Release returns the animated rotation to bones still left as set.
    internal sealed class PoseBones
    {
        private readonly Transform[] _bones;
        private readonly Quaternion[] _animated;
        private readonly Quaternion[] _left;

        internal PoseBones(params Transform[] bones)
        {
            // Nulls and repeated bones are dropped, so each bone is tracked once.
            _bones = bones.Where(t => t != null).Distinct().ToArray();
            _animated = new Quaternion[_bones.Length];
            _left = new Quaternion[_bones.Length];
            // At the start the animated and the set rotation are both the current one.
            for (int i = 0; i < _bones.Length; i++) _animated[i] = _left[i] = _bones[i].localRotation;
        }

        // an animation that came in on top is taken as the new base
        internal void Restore()
        {
            for (int i = 0; i < _bones.Length; i++)
            {
                var bone = _bones[i];
                // A bone still at the rotation that was set gets its animated rotation back; a
                // bone the animator moved keeps its new rotation as the new base.
                if (bone.localRotation == _left[i]) bone.localRotation = _animated[i];
                _animated[i] = bone.localRotation;
                _left[i] = _animated[i];
            }
        }

        internal void Remember()
        {
            // Call this after setting the pose, so Restore and Release can tell untouched bones
            // from animated ones.
            for (int i = 0; i < _bones.Length; i++) _left[i] = _bones[i].localRotation;
        }

        internal void Release()
        {
            for (int i = 0; i < _bones.Length; i++)
                if (_bones[i] != null && _bones[i].localRotation == _left[i]) _bones[i].localRotation = _animated[i];
        }

        internal static Transform[] Of(Transform character)
        {
            var visual = character.Find("Visual");
            // Includes inactive children; without a "Visual" child the whole character is
            // searched.
            return (visual != null ? visual : character).GetComponentsInChildren<Transform>(true);
        }

        // the exact name after an optional prefix, so "SpineUpper" does not match "Spine";
        // the first name given that is found wins
        internal static Transform Find(Transform[] bones, params string[] names)
        {
            foreach (var name in names)
            {
                foreach (var t in bones)
                {
                    var n = t.name; // may be prefix:Name out of a rig
                    int c = n.LastIndexOf(':');
                    // c is -1 without a colon, so the whole name is compared; the length check
                    // makes only an exact tail match count.
                    if (n.Length - c - 1 == name.Length
                        && string.Compare(n, c + 1, name, 0, name.Length, StringComparison.OrdinalIgnoreCase) == 0) return t;
                }
            }
            return null;
        }

        /// <summary>
        /// "-" stands for a bone that was not found, for use in logs.
        /// </summary>
        internal static string Name(Transform bone) => bone != null ? bone.name : "-";
    }
}
