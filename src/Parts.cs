using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// One part type of a character model; its child objects are the items to choose from. Also the
/// one place that finds a model's parts and reads and writes appearance codes.
/// </summary>
public class Parts : MonoBehaviour
{
    [SerializeField] private Sprite spriteIcon;

    private PartsItem[] items = Array.Empty<PartsItem>();

    public Sprite SpriteIcon => spriteIcon;
    public int Count => items.Length;
    /// <summary>
    /// -1 when nothing is equipped.
    /// </summary>
    public int SelectedIndex { get; private set; } = -1;

    private void Init(PartsType type)
    {
        items = new PartsItem[transform.childCount];
        for (int i = 0; i < items.Length; i++)
        {
            GameObject child = transform.GetChild(i).gameObject;
            PartsItem item = child.GetComponent<PartsItem>();
            if (!item)
                item = child.AddComponent<PartsItem>();
            item.SetItem(type, i);
            items[i] = item;
        }
    }

    /// <summary>
    /// An index outside 0..Count-1 equips nothing.
    /// </summary>
    public void Select(int index)
    {
        SelectedIndex = index >= 0 && index < items.Length ? index : -1;
        for (int i = 0; i < items.Length; i++)
        {
            if (i == SelectedIndex)
                items[i].Equip();
            else
                items[i].UnEquip();
        }
    }

    /// <summary>
    /// The model's children named after the part types, in PartsType order; a type without such a
    /// child is left out.
    /// </summary>
    public static Dictionary<PartsType, Parts> FindAll(Transform model)
    {
        var partsByType = new Dictionary<PartsType, Parts>();
        foreach (PartsType type in Enum.GetValues(typeof(PartsType)))
        {
            Transform child = model.Find(type.ToString());
            if (!child)
                continue;

            Parts parts = child.GetComponent<Parts>();
            if (!parts)
                parts = child.gameObject.AddComponent<Parts>();
            parts.Init(type);
            partsByType.Add(type, parts);
        }

        return partsByType;
    }

    /// <summary>
    /// A missing or unreadable value, as in a null or short code, selects nothing for that part.
    /// </summary>
    public static void ApplyAppearance(IReadOnlyDictionary<PartsType, Parts> partsByType, string appearance)
    {
        string[] values = string.IsNullOrEmpty(appearance) ? Array.Empty<string>() : appearance.Split(',');
        foreach (KeyValuePair<PartsType, Parts> entry in partsByType)
        {
            int position = (int)entry.Key;
            int index = position < values.Length && int.TryParse(values[position], out int parsed) ? parsed : -1;
            entry.Value.Select(index);
        }
    }

    public static string WriteAppearance(IReadOnlyDictionary<PartsType, Parts> partsByType)
    {
        var values = new List<string>();
        foreach (PartsType type in Enum.GetValues(typeof(PartsType)))
            values.Add(partsByType.TryGetValue(type, out Parts parts) ? parts.SelectedIndex.ToString() : "-1");
        return string.Join(",", values);
    }
}
