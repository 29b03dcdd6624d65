/*
 * Stores humanoid poses as body position, body rotation and muscle values and applies one at
 * random to an Animator's avatar. TryApplyRandom checks the Animator, its Humanoid avatar and the
 * list, picks an entry and checks its muscle count. It then clears the horizontal body offset and
 * writes the pose through a HumanPoseHandler, which is disposed whether or not the write throws.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Humanoid poses applied at random to a character.
/// Poses are retargeted through Unity's Humanoid muscle data, so the avatar's
/// own skeleton and proportions remain unchanged while posing.
/// </summary>
[CreateAssetMenu(menuName = "The Corner/Characters/Humanoid Pose Library")]
public sealed class HumanoidPoseLibrary : ScriptableObject
{
    [Serializable]
    public sealed class PoseEntry
    {
        [SerializeField] private string name;
        [SerializeField] private Vector3 bodyPosition;
        [SerializeField] private Quaternion bodyRotation = Quaternion.identity;
        [SerializeField] private float[] muscles = Array.Empty<float>();

        public string Name => name;

        public PoseEntry(string name, HumanPose pose)
        {
            this.name = name;
            bodyPosition = pose.bodyPosition;
            bodyRotation = pose.bodyRotation;
            // The muscle array is cloned so later changes to the source pose do not alter the
            // saved entry; a null array becomes empty.
            muscles = pose.muscles != null ? (float[])pose.muscles.Clone() : Array.Empty<float>();
        }

        public HumanPose ToHumanPose()
        {
            // The returned pose shares the stored muscle array rather than a copy.
            return new HumanPose
            {
                bodyPosition = bodyPosition,
                bodyRotation = bodyRotation,
                muscles = muscles
            };
        }
    }

    [SerializeField]
    private List<PoseEntry> poses = new List<PoseEntry>();

    public int Count => poses.Count;
    public IReadOnlyList<PoseEntry> Poses => poses;

    public bool TryApplyRandom(Animator animator, out string poseName)
    {
        // The error text is discarded; callers that need it use the three-argument overload.
        return TryApplyRandom(animator, out poseName, out _);
    }

    public bool TryApplyRandom(Animator animator, out string poseName, out string error)
    {
        poseName = null;
        error = null;

        if (animator == null)
        {
            error = "The character does not have an Animator.";
            return false;
        }

        if (animator.avatar == null || !animator.avatar.isValid || !animator.avatar.isHuman)
        {
            error = "The character Animator does not use a valid Humanoid Avatar.";
            return false;
        }

        if (poses.Count == 0)
        {
            error = "The humanoid pose library is empty.";
            return false;
        }

        // Integer Range excludes its upper bound, so the index runs from 0 to Count-1.
        PoseEntry entry = poses[UnityEngine.Random.Range(0, poses.Count)];
        HumanPose pose = entry.ToHumanPose();

        // Entries whose muscle array is missing or of the wrong length are rejected before
        // reaching the avatar.
        if (pose.muscles == null || pose.muscles.Length != HumanTrait.MuscleCount)
        {
            error = $"Pose '{entry.Name}' contains invalid muscle data.";
            return false;
        }

        // Preserve the character's horizontal position; apply only the sampled posture.
        pose.bodyPosition.x = 0f;
        pose.bodyPosition.z = 0f;

        var handler = new HumanPoseHandler(animator.avatar, animator.transform);
        try
        {
            handler.SetHumanPose(ref pose);
            poseName = entry.Name;
            return true;
        }
        finally
        {
            handler.Dispose();
        }
    }
}
