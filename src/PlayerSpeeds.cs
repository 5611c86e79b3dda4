namespace LivingDouble
{
    /// <summary>
    /// The players' own movement speeds in m/s, which the mimic copies.
    /// </summary>
    internal static class PlayerSpeeds
    {
        internal const float Crawl = 1f;
        internal const float Crouch = 1.5f;
        internal const float Walk = 2.6f;
        internal const float Sprint = 4.8f;
    }
}
