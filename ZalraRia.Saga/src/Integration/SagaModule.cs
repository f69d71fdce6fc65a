namespace ZalraRia.Saga.Integration
{
    /// <summary>A part of Saga that another mod may also provide; SagaModules.Id names it.</summary>
    public enum SagaModule
    {
        Defense,
        Sneak,
        Woodcutting,
        Mining,
        Foraging,
        Fishing
    }
}
