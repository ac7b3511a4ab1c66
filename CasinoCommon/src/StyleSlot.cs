/*
 * Numbers the avatar slots explicitly from 0 to 12, each colour slot directly following the part
 * it tints.
 */
namespace Casino.Common
{
    /// <summary>Named avatar slots.</summary>
    public enum StyleSlot
    {
        Body = 0,
        Skin = 1,
        Hair = 2,
        HairColor = 3,
        Face = 4,
        Hat = 5,
        HatColor = 6,
        Extra = 7,
        Top = 8,
        TopColor = 9,
        Bottom = 10,
        BottomColor = 11,
        Shoes = 12
    }
}
