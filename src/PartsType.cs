/// <summary>
/// The order is the appearance code's order: value N of a code is the selected index of part N.
/// </summary>
public enum PartsType
{
    Earrings,
    Eyes,
    Brows,
    HairAcc,
    RightHand,
    Mouth,
    Mask,
    Bracelet,
    LeftHand,
    Hair,
    Face,
    Headgear,
    Top,
    Bottom,
    Bag,
    Shoes,
    Glove,
    EyeWear,
    Body
}
