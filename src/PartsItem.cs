/*
 * Equips or unequips a part by activating or deactivating its game object, and records the type
 * and index from SetItem.
 */
using UnityEngine;

public class PartsItem : MonoBehaviour
{
    public int Idx { get; set; }
    private bool IsEquip { get; set; }
    private PartsType MyPartsType { get; set; }

    public void SetItem(PartsType type, int idx)
    {
        MyPartsType = type;
        Idx = idx;
    }

    public void Equip()
    {
        this.gameObject.SetActive(true);
    }

    public void UnEquip()
    {
        this.gameObject.SetActive(false);
    }
}
