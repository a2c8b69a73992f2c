namespace RE9Gameplay.Character
{
    /// <summary>
    /// Humanoid bone slots. Every bone map is a Count-long array indexed by (int)Slot. Count is
    /// the array length, not a slot.
    /// </summary>
    internal enum Slot
    {
        Hips = 0, Spine = 1, Chest = 2, UpperChest = 3, Neck = 4, Head = 5,
        LShoulder = 6, LUpperArm = 7, LLowerArm = 8, LHand = 9,
        RShoulder = 10, RUpperArm = 11, RLowerArm = 12, RHand = 13,
        LUpperLeg = 14, LLowerLeg = 15, LFoot = 16, LToes = 17,
        RUpperLeg = 18, RLowerLeg = 19, RFoot = 20, RToes = 21,
        Count = 22
    }
}
