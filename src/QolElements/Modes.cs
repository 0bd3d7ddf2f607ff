/*
 * Holds the equipment-use modes that the equipment key cycles and the Genesis Fall config modes.
 */
namespace QolElements
{
    public enum EquipMode
    {
        Normal,
        Hold,
        Toggle
    }

    public enum FallMode
    {
        Disabled,
        GenesisOnly,
        Always
    }
}
