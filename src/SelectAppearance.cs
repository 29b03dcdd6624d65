/*
 * Dresses the appearance editor's preview model: once loaded, it finds the model's part groups and
 * applies the session's appearance code to them. Later calls change one part, apply a preset or a
 * random look, and CaptureAppearance turns the result back into a code. Every part call needs
 * OnLoaded to have filled the dictionary first.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// The preview character of the appearance editor, dressed in the signed-in player's look when it
/// loads.
/// </summary>
public sealed class SelectAppearance : AddressableInstance<SelectAppearance>
{
    [SerializeField] private Animator animator;
    [SerializeField] private HumanoidPoseLibrary poseLibrary;

    private Dictionary<PartsType, Parts> partsByType;

    protected override Transform Parent => GameEntry.Instance.sceneContainer;

    public IReadOnlyDictionary<PartsType, Parts> PartsByType => partsByType;

    protected override void OnLoaded()
    {
        partsByType = Parts.FindAll(transform);
        Parts.ApplyAppearance(partsByType, GameEntry.Instance.Session.appearance);
    }

    public string CaptureAppearance()
    {
        return Parts.WriteAppearance(partsByType);
    }

    public void ApplyPreset(int presetNumber)
    {
        Parts.ApplyAppearance(partsByType, CharacterAppearancePresets.GetAppearance(presetNumber));
    }

    /// <summary>
    /// Steps through none (-1) and every item, wrapping at both ends; only the sign of direction is
    /// used.
    /// </summary>
    public void ChangeSelection(PartsType type, int direction)
    {
        Parts parts = partsByType[type];
        int optionCount = parts.Count + 1;
        // Options run 0..Count, with option 0 meaning none. With Count 3 and item 2 selected,
        // direction 1 gives (2+1+1+4)%4 = 0, which is none. Adding optionCount keeps the dividend
        // non-negative when going back from -1, because C# % keeps the sign.
        int option = (parts.SelectedIndex + 1 + Math.Sign(direction) + optionCount) % optionCount;
        parts.Select(option - 1);
    }

    public void Randomize()
    {
        foreach (Parts parts in partsByType.Values)
            parts.Select(UnityEngine.Random.Range(-1, parts.Count));
    }

    public int GetSelectedIndex(PartsType type)
    {
        return partsByType[type].SelectedIndex;
    }

    public int GetOptionCount(PartsType type)
    {
        return partsByType[type].Count;
    }

    public void PlayAnimation(AnimationClip clip)
    {
        animator.Play(clip.name);
    }

    public bool ApplyRandomPose(out string poseName, out string error)
    {
        return poseLibrary.TryApplyRandom(animator, out poseName, out error);
    }

    public void RotatePreview(float degrees)
    {
        transform.Rotate(0f, degrees, 0f);
    }
}
