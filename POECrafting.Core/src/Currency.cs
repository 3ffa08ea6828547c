namespace POECrafting.Core
{
    /// <summary>
    /// The order carries rules: the first two are crafted at the workbench, members up to Alchemy
    /// glow blue, the legacy essences sit between the orbs and the slot essences, and each slot
    /// essence tier lists Physical, Body and Caster in turn.
    /// </summary>
    public enum Currency
    {
        Transmutation, Alchemy, Augmentation, Regal, Exalted, PerfectExalted, Chaos, Divine, Annulment, Vaal,
        GemcuttersPrism, Battle, Guard, Vitality, Vigor, Sorcery, Physical, Body, Caster,
        GreaterPhysical, GreaterBody, GreaterCaster, PerfectPhysical, PerfectBody, PerfectCaster
    }
}
