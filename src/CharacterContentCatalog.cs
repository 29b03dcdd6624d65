/*
 * Holds character content data as a ScriptableObject: two lists of prefab entries (presets and
 * parts) and one list of animation entries, each looked up by id. Prefab entries carry an
 * Addressables reference to a GameObject. Animation entries carry only a string address, which a
 * loader resolves later. Lookups ignore case and return null for a blank id or when nothing
 * matches.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AddressableAssets;

[Serializable]
public sealed class CharacterPrefabEntry
{
    [SerializeField] private string id;
    [SerializeField] private string displayName;
    [SerializeField] private CharacterSlot slot;
    [SerializeField] private Sprite preview;
    [SerializeField] private AssetReferenceGameObject prefab;

    public string Id => id;
    public string DisplayName => displayName;
    public CharacterSlot Slot => slot;
    public Sprite Preview => preview;
    public AssetReferenceGameObject Prefab => prefab;

    public CharacterPrefabEntry(string id, string displayName, CharacterSlot slot, AssetReferenceGameObject prefab)
    {
        this.id = id;
        this.displayName = displayName;
        this.slot = slot;
        this.prefab = prefab;
    }
}

[Serializable]
public sealed class CharacterAnimationEntry
{
    [SerializeField] private string id;
    [SerializeField] private string displayName;
    [SerializeField] private string address;

    public string Id => id;
    public string DisplayName => displayName;
    public string Address => address;

    public CharacterAnimationEntry(string id, string displayName, string address)
    {
        this.id = id;
        this.displayName = displayName;
        this.address = address;
    }
}

[CreateAssetMenu(fileName = "CharacterContentCatalog", menuName = "The Corner/Characters/Content Catalog")]
public sealed class CharacterContentCatalog : ScriptableObject
{
    /// <summary>
    /// The Addressables key under which the catalog asset itself is loaded by the content service's
    /// catalog loader.
    /// </summary>
    public const string Address = "characters/catalog";

    [SerializeField] private List<CharacterPrefabEntry> presets = new List<CharacterPrefabEntry>();
    [SerializeField] private List<CharacterPrefabEntry> parts = new List<CharacterPrefabEntry>();
    [SerializeField] private List<CharacterAnimationEntry> animations = new List<CharacterAnimationEntry>();

    public IReadOnlyList<CharacterPrefabEntry> Presets => presets;
    public IReadOnlyList<CharacterPrefabEntry> Parts => parts;
    public IReadOnlyList<CharacterAnimationEntry> Animations => animations;

    public CharacterPrefabEntry FindPreset(string id) => FindById(presets, id);
    public CharacterPrefabEntry FindPart(string id) => FindById(parts, id);

    public CharacterAnimationEntry FindAnimation(string id)
    {
        if (string.IsNullOrWhiteSpace(id))
        {
            return null;
        }

        // Find returns the first match, so a later entry whose id differs only by case is never
        // reached. For example, "Hero" finds an entry with id "hero".
        return animations.Find(entry => string.Equals(entry.Id, id, StringComparison.OrdinalIgnoreCase));
    }

    private static CharacterPrefabEntry FindById(List<CharacterPrefabEntry> entries, string id)
    {
        if (string.IsNullOrWhiteSpace(id))
        {
            return null;
        }

        return entries.Find(entry => string.Equals(entry.Id, id, StringComparison.OrdinalIgnoreCase));
    }
}
